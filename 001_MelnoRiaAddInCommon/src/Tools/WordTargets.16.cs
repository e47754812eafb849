using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;


namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordTargets
    {
        /// <summary>
        /// Cell readbacks (table_read / header_footer) come out as flat
        /// row-major strings, capped at 20 rows by 12 columns; a cell that
        /// cannot be read yields an empty string.
        /// </summary>
        private static List<string> _readTableCellTexts(dynamic table)
        {
            List<string> texts = new List<string>();
            // Word tables are 1-based, so both loops run from 1 to the capped count inclusive. A
            // 30x15 table yields 20*12 = 240 strings.
            int rows = (int)table.Rows.Count;
            int columns = (int)table.Columns.Count;
            int maxRows = Math.Min(rows, 20);
            int maxColumns = Math.Min(columns, 12);
            for (int r = 1; r <= maxRows; r++)
            {
                for (int c = 1; c <= maxColumns; c++)
                {
                    try
                    {
                        // A failed cell still adds an entry. Without it the flat list would lose
                        // its row-major shape and later cells would shift into the wrong column.
                        texts.Add(ReadText(table.Cell(r, c).Range));
                    }
                    catch
                    {
                        texts.Add("");
                    }
                }
            }
            return texts;
        }

        /// <summary>1-based paragraph indexes matching the needle after
        /// startAfter, optionally restricted to one table. Delegates to
        /// WordParagraphIndex.FindIndexes; for a table the spans are built
        /// from the index's map.</summary>
        private static List<int> _findParagraphIndexes(dynamic doc, string find, int startAfter, int? tableIndex, WordAnchors.MatchMode match = WordAnchors.MatchMode.Auto)
        {
            dynamic index = WordParagraphIndex.For(doc);
            // Table spans are built only when a table restricts the search. Otherwise null is
            // passed and no span map is built.
            dynamic spans = tableIndex.HasValue ? WordTableSpans.Build(doc, index.Map) : null;
            return index.FindIndexes(find, startAfter, tableIndex, spans, match);
        }

        /// <summary>First paragraph index of a resolved scope (0 = whole
        /// document). The match mode is passed on to the scope
        /// resolution.</summary>
        private static int _scopeStart(dynamic doc, string scope, WordAnchors.MatchMode match = WordAnchors.MatchMode.Auto)
        {
            if (string.IsNullOrWhiteSpace(scope))
            {
                return 0;
            }
            // The scope's end position becomes the starting point, so later searches look after
            // it.
            return WordParagraphIndex.For(doc).ScopeEnd(scope, match);
        }

        /// <summary>Whether kind is one of the accepted kinds
        /// (ordinal comparison).</summary>
        private static bool _allows(string[] kinds, string kind)
        {
            foreach (string k in kinds)
            {
                if (string.Equals(k, kind, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>A tool's own mis-route rule — uniformly REF_FROM_READ
        /// (re-read and address by the current quote).</summary>
        private static void _requireKind(OfficeToolTarget target, string toolLabel, string[] allowedKinds)
        {
            if (!target.IsPresent)
            {
                throw OfficeToolArgumentException.ForRule(
                    "REF_FROM_READ",
                    "An address is required for " + toolLabel + ". Accepted: " + _formsOf(allowedKinds) + ".");
            }
            // A find address is accepted whenever the tool takes prose, a table cell or a generic
            // find. It skips the kind loop and its cell check.
            if (target.Kind == "find")
            {
                // A find is resolver-agnostic: prose (p) or a table cell (t).
                if (_allows(allowedKinds, "p") || _allows(allowedKinds, "t") || _allows(allowedKinds, "find"))
                {
                    return;
                }
            }
            foreach (string k in allowedKinds)
            {
                if (string.Equals(k, target.Kind, StringComparison.Ordinal))
                {
                    // A cell address whose kind matches a prose kind is still rejected. The break
                    // falls through to the REF_FROM_READ throw.
                    if (target.IsCell && k != "t")
                    {
                        break; // cell where prose was expected
                    }
                    return;
                }
            }
            // Reached when no allowed kind matches, including an empty allowedKinds array, where
            // the Accepted list is empty.
            throw OfficeToolArgumentException.ForRule(
                "REF_FROM_READ",
                toolLabel + " cannot address '" + target.Raw + "'. Accepted: " + _formsOf(allowedKinds) + ".");
        }

        private static string _formsOf(string[] kinds)
        {
            List<string> forms = new List<string>();
            foreach (string k in kinds)
            {
                // Any kind not listed here, such as a named element, is described by the generic
                // find/index/name form.
                forms.Add(k switch
                {
                    "selection" => "selection",
                    "whole" => "whole",
                    "p" => "find=\"…\" (+ findEnd/scope/occurrence)",
                    "t" => "in=\"header…\" or find= inside a table",
                    "find" => "find=/in=/scope=",
                    _ => "find=/index=/name=",
                });
            }
            return string.Join(", ", forms);
        }

        /// <summary>Confirm the resolved target still reads as the element
        /// it was addressed as; otherwise the caller must re-read and use
        /// the current wording.</summary>
        private static void _verifyTag(string expectedTag, string actualText, string raw, string what)
        {
            // The tag of the current text must equal the stored tag ordinally. Any edit to the
            // element since it was read makes the address stale.
            if (string.Equals(Tag(actualText), expectedTag, StringComparison.Ordinal))
            {
                return;
            }
            // The quoted current text is shortened to 80 characters so the message stays readable.
            throw OfficeToolArgumentException.ForRule(
                "REF_FROM_READ",
                "Address " + raw + " is stale: " + what + " now reads '" + Shorten(actualText, 80) + "'. Re-read (list/search) and address by the current quote.");
        }
    }
}
