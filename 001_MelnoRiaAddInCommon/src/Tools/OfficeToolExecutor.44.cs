/*
 * Replaces a PowerPoint chart's data by writing a string grid into the first sheet of the chart's
 * embedded workbook and re-binding the chart to the written block. The first row is the header,
 * and row count and widest row set the bound range. The workbook is always closed at the end, even
 * when writing fails.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Globalization;
using Microsoft.CSharp.RuntimeBinder;
using MelnoRia.Core;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static void _powerpointReplaceChartData(dynamic chart, IReadOnlyList<IReadOnlyList<string>> values)
        {
            if (values.Count == 0) throw new OfficeToolArgumentException("values= must contain at least a header row.");
            int cols = 0;
            // Rows may be ragged; width comes from the longest row, so shorter rows leave their
            // trailing cells empty inside the bound range.
            for (int r = 0; r < values.Count; r++) if (values[r].Count > cols) cols = values[r].Count;
            if (cols == 0) throw new OfficeToolArgumentException("values= rows must not be empty.");
            // The bound range spans columns 1 through cols and rows 1 through values.Count, so
            // three rows of up to four cells give a 3-by-4 block.
            string lastCol = _excelColumnLetter(cols);

            dynamic chartData = chart.ChartData;
            dynamic workbook = null;
            dynamic app = null;
            try
            {
                // Open the chart's embedded data workbook.
                chartData.Activate();
                workbook = chartData.Workbook;
                // Hiding Excel and suppressing alerts is best-effort; failures are ignored so the
                // data write still runs.
                try { app = workbook.Application; app.Visible = false; app.DisplayAlerts = false; } catch { }
                dynamic ws = workbook.Worksheets.Item(1);
                // Clear any existing data
                try { ws.Range["A1:Z50"].ClearContents(); } catch {
                    // Fallback: clear used range
                    try { ws.UsedRange.ClearContents(); } catch { }
                }
                for (int r = 0; r < values.Count; r++)
                {
                    for (int c = 0; c < values[r].Count; c++)
                    {
                        var cellValue = values[r][c];
                        double numVal;
                        // Parsing uses the invariant culture, so "1.5" is stored as a number while
                        // "1,5" or a label stays text.
                        if (double.TryParse(cellValue, NumberStyles.Float, CultureInfo.InvariantCulture, out numVal))
                            ws.Cells[r + 1, c + 1].Value = numVal;
                        else
                            ws.Cells[r + 1, c + 1].Value = cellValue;
                    }
                }
                // Resize ListObject (table) to exactly fit the data
                try
                {
                    if ((int)ws.ListObjects.Count >= 1)
                    {
                        var tbl = ws.ListObjects.Item(1);
                        tbl.Resize(ws.Range["A1:" + lastCol + values.Count.ToString()]);
                    }
                }
                catch { }
                // Use sheet-qualified address directly (no chart.Range property needed)
                string wsName = Convert.ToString(ws.Name) ?? "Sheet1";
                string rangeAddr = "='" + wsName + "'!$A$1:$" + lastCol + "$" + values.Count.ToString();
                // The 2 tells SetSourceData to read series by columns, each column after the first
                // becoming one series.
                chart.SetSourceData(rangeAddr, 2);
            }
            finally
            {
                try { if (app != null) { app.DisplayAlerts = false; app.Visible = false; } } catch {}
                // Closing with false skips saving and prompts; errors are swallowed so cleanup
                // never masks the original exception.
                try { if (workbook != null) { workbook.Close(false); } } catch {}
            }
        }
    }
}
