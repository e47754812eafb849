/*
 * Builds a plain-text digest of an Excel workbook: a header with the workbook name and the
 * caller's active sheet, one line per worksheet from _excelSheetLine, then fixed notes on reading
 * those lines and on editing values; lines are joined with newlines.
 */
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class OfficeDigests
    {
        public static string BuildExcel(dynamic wb, string activeSheet)
        {
            var lines = new List<string>();
            lines.Add("name=" + _safe(wb.Name));
            lines.Add("activeSheet=" + activeSheet);
            lines.Add("sheets:");
            int n = 0;
            foreach (dynamic ws in wb.Worksheets)
            {
                n++;
                // The counter is incremented before the check, so the 41st sheet triggers the
                // summary; with 45 sheets this writes "... 5 more sheets" and stops.
                if (n > 40) { lines.Add("  ... " + ((int)wb.Worksheets.Count - 40) + " more sheets"); break; }
                lines.Add("  " + _excelSheetLine(ws));
            }
            // n stays zero only when the workbook yields no worksheets.
            if (n == 0) lines.Add("  (none)");
            // Limits in this note come from MaxHeaderCells, MaxFillCols and the literals 40 and 8,
            // so it must be edited together with whatever fills the sheet lines.
            lines.Add("notShown: row1 and types cover the first " + MaxHeaderCells + " columns; types is sampled " +
                "from up to " + 8 + " data rows. headerRow= is derived from the shape of the " +
                "data (marked ~), not read from a property — verify before relying on it. " +
                "fills= lists painted bands as Address:#RRGGBB in the first " + 40 + " rows and " +
                MaxFillCols + " columns of each used range, at most " + 8 + " bands. " +
                "White and empty are omitted. +N means further bands in that window were left out. " +
                "fills=none means that window has no paint.");
            lines.Add("Use this digest for overview. Read/write values with excel_range address=Sheet!A1:… — do not invent sheet names.");
            return string.Join("\n", lines);
        }
    }
}
