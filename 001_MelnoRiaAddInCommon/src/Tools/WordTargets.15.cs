using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordTargets
    {
        /// <summary>
        /// Pick a live table (0-based index in list order) from the target's <c>in</c>:
        /// a table ordinal ("table N" / "N"), or a quote matched against each live
        /// table's header row and, when no header row matches, against any of its cells.
        /// </summary>
        private static int _resolveTableIndex(dynamic doc, OfficeToolTarget target)
        {
            dynamic revMap = WordRevisionMap.Read(doc);
            dynamic liveIdx = LiveTableIndexes(doc, revMap);
            if (WordAnchors.TryParseTableOrdinal(target.In, out int nth))
            {
                // Zero, negative or past-the-end ordinals are rejected here so the error can
                // report the live table count.
                if (nth < 1 || nth > liveIdx.Count)
                {
                    throw OfficeToolArgumentException.ForRule("REF_FROM_READ",
                        $"in='{Shorten(target.In, 40)}' is table {nth}, but the document has " +
                        $"{liveIdx.Count} live table(s). Run word_table action=list.");
                }
                // The ordinal is 1-based over live tables only, so "table 2" maps to liveIdx[1],
                // not to doc.Tables position 2.
                return liveIdx[nth - 1];
            }
            // A list caption or an empty quote is not a table address.
            string hdr = WordAnchors.NormalizeTableInQuote(target.In);
            if (hdr.Length == 0 || WordAnchors.IsTableListCaption(hdr))
                throw OfficeToolArgumentException.ForRule("REF_FROM_READ",
                    "in= is not an address. Empty-header tables use index=N or in=table N from " +
                    "action=list — do not copy the 5x2 first= or headers=-|- caption. A body-cell quote " +
                    "(the first= value) also works.");
            // Every match is collected (with its caption) instead of returning the first,
            // so an ambiguous quote is reported rather than picked silently.
            var candidates = new List<(int Idx, string Header)>();
            foreach (object raw in liveIdx)
            {
                int i = (int)raw;
                dynamic table = doc.Tables.Item(i);
                int cols = (int)table.Columns.Count;
                var cellTexts = new List<string>();
                // Only the first 12 columns of row 1 are read, so a quote that appears only in a
                // header cell past column 12 falls through to the any-cell search.
                for (int c = 1; c <= Math.Min(cols, 12); c++)
                {
                    // A cell that cannot be read, for example inside merged or irregular rows,
                    // counts as empty text rather than ending the search.
                    try { cellTexts.Add(ReadText(table.Cell(1, c).Range)); }
                    catch { cellTexts.Add(""); }
                }
                if (WordAnchors.HeaderRowMatches(cellTexts, hdr))
                {
                    // The caption joins the normalized header cells, e.g. "name|qty|price", for
                    // use in the ambiguity message.
                    candidates.Add((i, string.Join("|", cellTexts.ConvertAll(WordAnchors.Normalize))));
                }
            }
            // The cell search runs only when no header row matched, so a header match always takes
            // priority over a body-cell match.
            if (candidates.Count == 0)
            {
                // No header row matched: fall back to any cell of each live table.
                foreach (object raw in liveIdx)
                {
                    int i = (int)raw;
                    dynamic cells = _readTableCellTexts(doc.Tables.Item(i));
                    if (WordAnchors.AnyCellMatches(cells, hdr))
                        candidates.Add((i, "first=" + Shorten(hdr, 40)));
                }
            }
            if (candidates.Count == 0)
            {
                throw OfficeToolArgumentException.ForRule("REF_FROM_READ",
                    "No table header or cell contains '" + Shorten(hdr, 80) + "'. " +
                    "Empty-header tables: index=N or in=table N from action=list. " +
                    "word_content cannot find table cells.");
            }
            // Several matches with no occurrence given are an error. With occurrence set, the
            // choice among candidates in list order is left to PickTableOccurrence.
            if (candidates.Count > 1 && target.Occurrence <= 0)
            {
                string describedNames = string.Join("; ", candidates.ConvertAll(m =>
                    $"#{m.Item1} headers={Shorten(m.Item2, 60)}"));
                throw OfficeToolArgumentException.ForRule("REF_FROM_READ",
                    $"in='{Shorten(hdr, 60)}' matches {candidates.Count} tables: {describedNames}. " +
                    "Pass occurrence=1..N to pick one.");
            }
            return WordAnchors.PickTableOccurrence(
                candidates.ConvertAll(m => m.Item1), target.Occurrence, hdr);
        }
    }
}
