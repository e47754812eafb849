/*
 * Turns a text address into an Excel range object through late-bound COM calls, and builds a short
 * label for where a new sheet goes. Addresses with a sheet part go through a case-insensitive
 * sheet lookup, while the rest resolve on the active sheet. Failures become
 * OfficeToolArgumentException messages with usage hints.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        /// <summary>
        /// Resolves "Sheet1!A1:C3" on the named sheet and "A1:C3" on the
        /// active sheet.
        /// </summary>
        private static dynamic _excelResolveRange(dynamic wb, dynamic app, string address)
        {
            // Null, empty or whitespace-only addresses are rejected before any Excel call.
            if (string.IsNullOrWhiteSpace(address)) throw new OfficeToolArgumentException("address is required.");
            address = address.Trim();
            string sheet, range;
            // When TrySplit finds a sheet part, the range resolves on that sheet, not on the
            // active one.
            if (ExcelAddresses.TrySplit(address, out sheet, out range))
            {
                var ws = _excelRequireSheet(wb, sheet);
                try { return ws.Range[range]; }
                catch (Exception ex) { throw new OfficeToolArgumentException("Invalid range '" + range + "' on sheet '" + sheet + "': " + ex.Message + ". Use a bounded address like A1:I100 (not A:A for huge sheets)."); }
            }
            try { return app.ActiveSheet.Range[address]; }
            catch (Exception ex) { throw new OfficeToolArgumentException("Invalid range '" + address + "' on the active sheet: " + ex.Message + ". Pass SheetName!A1:C5 — the host resolves the sheet by name."); }
        }

        private static dynamic _excelRequireSheet(dynamic wb, string sheetName)
        {
            foreach (dynamic sh in wb.Worksheets)
            {
                // Sheet names match ignoring case, and a null name compares as empty; the first
                // match wins.
                if (string.Equals((Convert.ToString(sh.Name) ?? ""), sheetName, StringComparison.OrdinalIgnoreCase)) return sh;
            }
            // This second pass runs only after a miss, to list every sheet name in the error.
            var names = new List<string>();
            foreach (dynamic sh in wb.Worksheets) names.Add(Convert.ToString(sh.Name) ?? "");
            throw new OfficeToolArgumentException("No sheet named '" + sheetName + "'. Available: " + string.Join(", ", names));
        }

        /// <summary>
        /// Where the new sheet lands, straight off the request.
        /// </summary>
        private static string _excelSheetPlaceLabel(string before, string after, string position)
        {
            // A before value takes priority over after, and both take priority over position; with
            // none given, position defaults to "end".
            if (!string.IsNullOrWhiteSpace(before)) return "before " + before;
            if (!string.IsNullOrWhiteSpace(after)) return "after " + after;
            return PlacementContract.PlaceLabel(position ?? "end", "");
        }
    }
}
