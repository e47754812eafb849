/*
 * Records the character span of each live table in a Word document, numbered from 1 in the order
 * WordTargets.LiveTableIndexes returns them, and answers which table encloses a position by
 * choosing the containing span with the largest start. Container and IsInBody look only at a
 * range's start through TableIndexAt, and Container then asks Word for the range's first cell to
 * add row and column.
 */
namespace MelnoRia.AddIn.Common.Tools
{
    using System;
    using System.Collections.Generic;

    /// <summary>Maps a Word document position to its innermost containing table (0 body, 1..n live table index).</summary>
    internal sealed class WordTableSpans
    {
        private readonly List<(int Start, int End, int T)> _spans;
        private WordTableSpans(List<(int, int, int)> spans) { _spans = spans; }

        public static WordTableSpans Build(dynamic doc)
        {
            var map = WordParagraphIndex.For(doc).Map;
            return Build(doc, map);
        }

        public static WordTableSpans Build(dynamic doc, WordRevisionMap map)
        {
            var spans = new List<(int, int, int)>();
            dynamic all = WordTargets.LiveTableIndexes(doc, map);
            for (int i = 0; i < all.Count; i++)
            {
                dynamic t = doc.Tables.Item(all[i]);
                dynamic r = t.Range;
                // The stored number is the position i + 1 in the live list, not the value all[i]
                // passed to Tables.Item.
                spans.Add(((int)r.Start, (int)r.End, i + 1));
            }

            return new WordTableSpans(spans);
        }

        public string Container(dynamic range)
        {
            int t = TableIndexAt((int)range.Start);
            if (t == 0) return "body";
            try
            {
                dynamic cell = range.Cells.Item(1);
                return $"t{t}:r{(int)cell.RowIndex}c{(int)cell.ColumnIndex}";
            }
            catch (Exception)
            {
                // When reading the first cell throws, the label keeps only the table, e.g. "t2".
                return $"t{t}";
            }
        }

        /// <summary>True when the position is outside any table (body prose).</summary>
        public bool IsInBody(dynamic range)
        {
            return TableIndexAt((int)range.Start) == 0;
        }

        public int TableIndexAt(int position)
        {
            // Starting best at -1 lets a span beginning at 0 qualify, and t stays 0 (body) when no
            // span matches.
            int best = -1, t = 0;
            foreach (var s in _spans)
            {
                // End is exclusive, and the latest start among containing spans is the innermost:
                // spans (10,200,1) and (50,80,2) give 2 for position 60.
                if (position >= s.Start && position < s.End && s.Start > best)
                {
                    best = s.Start;
                    t = s.T;
                }
            }

            return t;
        }
    }
}
