/*
 * Finds Excel objects through late-bound COM calls: a chart object by name across the workbook's
 * worksheets, the sheet named by a call's "sheet" argument or else the active sheet, and a shape's
 * trimmed text.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Text;
using Microsoft.Win32;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static dynamic _excelRequireChart(dynamic wb, string name)
        {
            int wsc = (int)wb.Worksheets.Count;
            // Worksheet and chart collections are 1-based, so loops run from 1 to Count inclusive.
            for (int w = 1; w <= wsc; w++)
            {
                dynamic ws = wb.Worksheets.Item(w);
                int cnt = 0;
                try
                {
                    // A sheet whose ChartObjects call throws is skipped, not treated as a failure.
                    cnt = (int)ws.ChartObjects().Count;
                }
                catch { continue; }
                for (int i = 1; i <= cnt; i++)
                {
                    dynamic co = ws.ChartObjects(i);
                    // Names match case-insensitively, and the first match in sheet order wins.
                    if (string.Equals(Convert.ToString(co.Name), name, StringComparison.OrdinalIgnoreCase))
                        return co;
                }
            }
            throw new OfficeToolArgumentException("Chart '" + name + "' not found.");
        }

        private static dynamic _excelSheetOrActive(OfficeToolCall call, dynamic app, dynamic wb)
        {
            var n = call.GetString("sheet");
            // A blank or whitespace-only name falls back to the active sheet.
            if (!string.IsNullOrWhiteSpace(n))
                return _excelRequireSheet(wb, n);
            return app.ActiveSheet;
        }

        private static string _excelShapeText(dynamic shape)
        {
            // A null Text becomes an empty string, and any exception also yields an empty string.
            try { return (Convert.ToString(shape.TextFrame2.TextRange.Text) ?? "").Trim(); }
            catch { return ""; }
        }
    }
}
