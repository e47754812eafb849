/*
 * Builds the Word table section of the digest, one line per table returned by
 * WordTargets.LiveTableIndexes for the revision map. Each line gives the table's position, its row
 * and column counts, and either its header text or, when that is blank, a shortened first
 * non-empty cell.
 */
using System;
using System.Collections.Generic;
using MelnoRia.Core;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// Produces digest text so the model gets accurate counts instead of
    /// guessing from truncated raw text. Lists are capped so a 500-page doc
    /// can't blow the prompt.
    /// </summary>
    internal static partial class OfficeDigests
    {
        // ─── Word ──────────────────────────────────────────────────────────

        private static List<string> _wordTables(dynamic doc, WordRevisionMap map)
        {
            var lines = new List<string>();
            dynamic liveTables = WordTargets.LiveTableIndexes(doc, map);
            // Caps the loop; with 12 live tables and a cap of 10, ten lines are written plus "...
            // 2 more tables".
            int total = Math.Min((int)liveTables.Count, MaxTables);
            for (int ri = 0; ri < total; ri++)
            {
                // The reported index is ri + 1, the position in the live list, while tIdx is what
                // doc.Tables.Item receives, so the two can differ.
                dynamic tIdx = liveTables[ri];
                dynamic t = doc.Tables.Item(tIdx);
                int rows = (int)t.Rows.Count;
                int cols = (int)t.Columns.Count;
                string headers = _wordTableHeaders(t, cols);
                // Header text made only of dashes, pipes and whitespace counts as empty.
                if (headers.Replace("-", "").Replace("|", "").Trim().Length == 0)
                {
                    string first = WordTargets.FirstNonEmptyCell(t);
                    lines.Add(string.Format(
                        "  index={0} {1}x{2} in≈table {3} first={4}",
                        ri + 1, rows, cols, ri + 1, _shorten(first, 40)));
                }
                else
                {
                    lines.Add(string.Format(
                        "  index={0} {1}x{2} headers={3}",
                        ri + 1, rows, cols, headers));
                }
            }
            if ((int)liveTables.Count > MaxTables)
                lines.Add(string.Format("  ... {0} more tables",
                    (int)liveTables.Count - MaxTables));
            return lines;
        }
    }
}
