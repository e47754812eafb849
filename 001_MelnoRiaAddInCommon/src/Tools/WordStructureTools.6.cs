using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        /// <summary>
        /// Reads up to maxLines body paragraphs from doc whose normalized text repeats the
        /// normalized text of a cell of table. Texts shorter than 8 characters are ignored,
        /// and the comparison is case-insensitive.
        /// </summary>
        private static List<string> _leftoverLines(dynamic doc, dynamic table, int maxLines)
        {
            // Collect the normalized text of the table's cells.
            var cellTexts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (dynamic cell in table.Range.Cells)
            {
                dynamic cellText = WordTargets.Normalize(WordTargets.ReadText(cell.Range));
                if (cellText.Length >= 8)
                    cellTexts.Add(cellText);
            }

            var result = new List<string>();
            // A table whose cells all have fewer than 8 characters can never match, so the
            // paragraph scan and span build are skipped.
            if (cellTexts.Count == 0) return result;

            // Find body paragraphs that repeat text from the table's cells.
            dynamic spans = WordTableSpans.Build(doc);

            int total = (int)doc.Paragraphs.Count;
            // Word paragraph collections are 1-based, so the loop runs from 1 through Count; the
            // index is also passed on to ParagraphLineFor. The loop stops once maxLines lines are
            // collected, so zero or less returns an empty list.
            for (int i = 1; i <= total && result.Count < maxLines; i++)
            {
                dynamic paraRange = doc.Paragraphs.Item(i).Range;
                if (!spans.IsInBody(paraRange))
                    continue;

                dynamic text = WordTargets.Normalize(WordTargets.ReadText(paraRange));
                // The same 8-character floor as the cells keeps short repeated labels from
                // matching.
                if (text.Length < 8 || !cellTexts.Contains(text)) continue;
                result.Add(WordTargets.ParagraphLineFor(paraRange, i, spans, 80));
            }

            return result;
        }
    }
}
