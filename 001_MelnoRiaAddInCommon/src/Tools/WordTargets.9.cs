using System;
using MelnoRia;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>Resolves word_* tool targets to live document objects.</summary>
    internal static partial class WordTargets
    {
        /// <summary>
        /// Resolves a table ref to its (live) table. Kind "find": resolved in-document,
        /// so it keeps working on a freshly re-read document. Otherwise the 1-based
        /// index among the live tables, verified against the tag when one is given.
        /// </summary>
        public static dynamic RequireTable(dynamic doc, OfficeToolTarget target)
        {
            // A find target resolves against the current document text, so no bounds or tag check
            // is applied on this path.
            if (target.Kind == "find")
            {
                int ordinal = _resolveTableIndex(doc, target);
                return doc.Tables.Item(ordinal);
            }

            dynamic map = WordRevisionMap.Read(doc);
            dynamic live = LiveTableIndexes(doc, map);

            // Index 0, negatives and positions past the live count all fall here.
            if (target.Index < 1 || target.Index > live.Count)
            {
                throw OfficeToolArgumentException.ForRule("REF_FROM_READ",
                    string.Format("Address points at table {0}, but the document has {1} live " +
                    "table(s). ", target.Index, (object)live.Count) +
                    "Use index=N or in=\"header quote\" / in=\"table N\" from word_table action=list.");
            }

            // The live list maps the 1-based position to the document's own table index, so
            // positions skip tables the revision map excludes; the Index check above is what keeps
            // this subtraction in range.
            dynamic table = doc.Tables.Item(live[target.Index - 1]);

            // An empty tag skips verification; otherwise the table's current fingerprint must
            // match, so a table that moved or changed since it was read is rejected instead of
            // silently edited.
            if (target.Tag.Length > 0)
            {
                _verifyTag(target.Tag,
                    TableFingerprint(table), target.Raw,
                    string.Format("table {0}", target.Index));
            }

            return table;
        }

        /// <summary>
        /// Resolves a row ref (rN) to its (live) cell; the column comes from the
        /// target.
        /// </summary>
        public static dynamic RequireCell(dynamic table, OfficeToolTarget target)
        {
            // Any failure from the Cell lookup, including an out-of-range row or column, is
            // reported as a bad reference with the table's actual size, e.g. "r5c2 — the table is
            // 3x4."
            try
            {
                return table.Cell(target.Row, target.Column);
            }
            catch (Exception)
            {
                throw OfficeToolArgumentException.ForRule("REF_FROM_READ",
                    string.Format("ref {0} has no cell r{1}c{2} — the table is ",
                        target.Raw, target.Row, target.Column) +
                    string.Format("{0}x{1}.",
                        (int)table.Rows.Count, (int)table.Columns.Count));
            }
        }

        public static int ResolveByFind(
            OfficeToolTarget target,
            int count,
            System.Func<int, string> textOf,
            string? toolLabel,
            string label)
        {
            return WordAnchors.ResolveByFind(target, count, textOf, toolLabel, label);
        }

        public static int RequireIndex(
            OfficeToolCall call,
            int count,
            string toolLabel,
            string label)
        {
            return WordAnchors.RequireIndex(call, count, toolLabel, label);
        }

        public static string FindLine(string? quote, string detail)
        {
            return WordAnchors.FindLine(quote, detail);
        }
    }
}
