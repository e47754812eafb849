/*
 * Exports an Excel range to a file: CSV written from the range's cell values as text, or an xlsx
 * made by pasting the range as values into a new workbook. Both paths return a result naming the
 * file and the resolved address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _excelRangeExport(OfficeToolCall call, dynamic app, dynamic range, string resolved)
        {
            if (call.Preview) throw new OfficeToolArgumentException("preview has no meaning for an export — it copies a range and changes nothing.");
            // A missing format becomes empty and is rejected at the xlsx check, but only after the
            // rows below have been read.
            var format = (call.GetString("format") ?? "").Trim().ToLowerInvariant();
            var rows = _excelRangeToRows(range);
            if (format == "csv")
            {
                string csv = OfficeFileExport.WriteCsv(rows, "range.csv");
                return OfficeFileExport.OkWithArtifact(csv, "exported=1 format=csv address=" + resolved + " name=" + Path.GetFileName(csv));
            }
            if (format != "xlsx") throw new OfficeToolArgumentException("format must be xlsx or csv.");

            var path = Path.Combine(OfficeFileExport.NewFolder(), "range.xlsx");
            // The copy puts the range on the clipboard, which the PasteSpecial below depends on.
            range.Copy();
            dynamic app2 = app.Workbooks.Add();
            try
            {
                dynamic sheet = app2.Worksheets.Item(1);
                sheet.Range["A1"].PasteSpecial(-4163);   // xlPasteValues — drops formulas.
                app2.SaveCopyAs(path);
            }
            finally { app2.Close(false); }
            return OfficeFileExport.OkWithArtifact(path, "exported=1 format=xlsx address=" + resolved + " name=" + Path.GetFileName(path));
        }

        private static List<List<string>> _excelRangeToRows(dynamic range)
        {
            object values = null;
            // If reading Value2 throws, values stays null and no rows are returned.
            try { values = range.Value2; } catch { }   // a 1-cell range answers with a bare scalar
            var rows = new List<List<string>>();

            var two = values as object[,];
            if (two != null)
            {
                // Bounds are read from the array rather than assumed to start at zero.
                for (int r = two.GetLowerBound(0); r <= two.GetUpperBound(0); r++)
                {
                    var row = new List<string>();
                    // Empty cells come back null and are written as empty strings.
                    for (int c = two.GetLowerBound(1); c <= two.GetUpperBound(1); c++) row.Add(Convert.ToString(two[r, c]) ?? "");
                    rows.Add(row);
                }
                return rows;
            }
            // A single cell holding 5 yields one row containing "5".
            if (values != null) rows.Add(new List<string> { Convert.ToString(values) ?? "" });
            return rows;
        }
    }
}
