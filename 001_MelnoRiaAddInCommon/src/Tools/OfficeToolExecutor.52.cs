/*
 * Finds a table (ListObject) by name across a workbook, and applies or clears an Excel AutoFilter
 * on an addressed range. _excelFilter checks the action and properties, resolves the address, and
 * returns only a preview text when the call is a preview; otherwise it changes the sheet and
 * reports a result string.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static dynamic _excelRequireListObject(dynamic wb, string name)
        {
            // Both collections are 1-based COM collections, so loops run to Count inclusive; the
            // first case-insensitive name match in sheet order wins.
            int lc = (int)wb.Worksheets.Count;
            for (int i = 1; i <= lc; i++)
            {
                dynamic ws = wb.Worksheets.Item(i);
                int loc;
                // A sheet whose ListObjects cannot be read is skipped rather than ending the
                // search.
                try { loc = (int)ws.ListObjects.Count; } catch { continue; }
                for (int j = 1; j <= loc; j++)
                {
                    dynamic lo = ws.ListObjects.Item(j);
                    if (string.Equals(System.Convert.ToString(lo.Name), name, StringComparison.OrdinalIgnoreCase)) return lo;
                }
            }
            throw new OfficeToolArgumentException("ListObject '" + name + "' not found.");
        }

        private static OfficeToolExecutionResult _excelFilter(OfficeToolCall call, dynamic app, dynamic wb)
        {
            call.RequireAction("apply", "clear");
            call.ValidateProperties("address", "field", "criteria");
            string addr = call.RequireString("address");
            var range = _excelResolveRange(wb, app, addr);

            if (call.Action == "clear")
            {
                if (call.Preview) return OfficeToolExecutionResult.Preview("would clear AutoFilter at " + addr);
                try
                {
                    // Clearing does nothing when no filter is on; COM errors become argument
                    // errors.
                    if ((bool)range.Worksheet.AutoFilterMode) range.Worksheet.AutoFilterMode = false;
                }
                catch (Exception ex) { throw new OfficeToolArgumentException("Cannot clear AutoFilter: " + ex.Message); }
                return OfficeToolExecutionResult.Ok("autoFilterCleared address=" + addr);
            }

            int field = 1;
            double fv;
            // Field defaults to 1 and is truncated then clamped: 2.7 gives 2, while 0 or -3 gives
            // 1.
            if (call.TryGetDouble("field", out fv)) field = Math.Max(1, (int)fv);
            string criteria = call.GetString("criteria");

            if (call.Preview)
                return OfficeToolExecutionResult.Preview(string.Format("would AutoFilter address={0} field={1} criteria={2}", addr, field, criteria));

            // With blank criteria, AutoFilter gets no field or criterion.
            if (string.IsNullOrWhiteSpace(criteria))
            {
                range.AutoFilter();
            }
            else
            {
                range.AutoFilter(Field: field, Criteria1: criteria);
            }

            return OfficeToolExecutionResult.Ok(string.Format("autoFilterApplied address={0} field={1}", addr, field));
        }
    }
}
