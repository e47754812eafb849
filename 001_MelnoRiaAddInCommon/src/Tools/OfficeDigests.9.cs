/*
 * Summarizes a Word table's first row as one line of header texts joined by pipes, with each text
 * shortened and the count capped.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class OfficeDigests
    {
        static string _wordTableHeaders(dynamic table, int cols)
        {
            var parts = new List<string>();
            int n = Math.Min(cols, MaxHeaderCells);
            for (int c = 1; c <= n; c++)
            {
                string t;
                // A cell whose read throws counts as empty, so it shows as "-" instead of ending
                // the summary.
                try { t = WordTargets.Normalize(WordTargets.ReadText(table.Cell(1, c).Range)); }
                catch { t = ""; }
                parts.Add(string.IsNullOrWhiteSpace(t) ? "-" : _shorten(t, 40));
            }
            // Marks that some header cells were left out because of the cap.
            if (cols > MaxHeaderCells) parts.Add("…");
            return string.Join("|", parts);
        }
    }
}
