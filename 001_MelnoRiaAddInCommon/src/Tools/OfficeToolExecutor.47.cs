/*
 * Exports one worksheet of an open Excel workbook as either a CSV file or a standalone .xlsx file
 * and returns the written path as an artifact. The sheet is the one named by "name", else the
 * active sheet, and the format is trimmed and lowercased, so " CSV " counts as csv.
 */
using System;
namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        static OfficeToolExecutionResult _excelWorksheetExport(OfficeToolCall call, dynamic app, dynamic wb)
        {
            if (call.Preview) throw new OfficeToolArgumentException("preview has no meaning for an export — it copies a sheet and changes nothing.");
            string format = (call.GetString("format") ?? "").Trim().ToLowerInvariant();
            string nm = call.GetString("name");
            dynamic ws = !string.IsNullOrWhiteSpace(nm) ? wb.Worksheets[nm] : app.ActiveSheet;
            // The sheet name, or "Sheet1" if it converts to null, becomes the exported file's base
            // name.
            string sheet = Convert.ToString(ws.Name) ?? "Sheet1";
            if (format == "csv")
            {
                // Only the used range is written, so empty cells outside it are not exported.
                var rows = _excelRangeToRows(ws.UsedRange);
                string p = OfficeFileExport.WriteCsv(rows, sheet + ".csv");
                return OfficeFileExport.OkWithArtifact(
                    p, "exported=1 format=csv sheet=" + sheet + " name=" + System.IO.Path.GetFileName(p));
            }
            if (format != "xlsx") throw new OfficeToolArgumentException("format must be xlsx or csv.");
            // A copied sheet carries its values and its formulas. SaveCopyAs writes a real .xlsx
            // without renaming the open workbook and without a save prompt.
            string path = System.IO.Path.Combine(OfficeFileExport.NewFolder(), sheet + ".xlsx");
            // Copy with no destination puts the sheet into a new workbook that Excel makes active,
            // which the next line relies on.
            ws.Copy();
            dynamic newWb = app.ActiveWorkbook;
            // The finally closes the temporary workbook without saving even if SaveCopyAs throws.
            try { newWb.SaveCopyAs(path); }
            finally { newWb.Close(false); }
            return OfficeFileExport.OkWithArtifact(
                path, "exported=1 format=xlsx sheet=" + sheet + " name=" + System.IO.Path.GetFileName(path));
        }
    }
}
