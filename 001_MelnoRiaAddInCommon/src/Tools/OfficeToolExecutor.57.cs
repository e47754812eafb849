/*
 * Excel helpers that resolve a target range and convert between Excel cell values and text. A
 * sheet hint selects a worksheet, and the target cell is the first row below that sheet's used
 * range. Range addresses are reported as sheet-qualified relative A1 text. Read values become tab-
 * and newline-separated text, and jagged string rows become a rectangular object matrix for
 * writing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace MelnoRia.AddIn.Common.Tools {
    public static partial class OfficeToolExecutor {
        // ---------------- Excel ----------------

        private static object _excelResolveAfterUsed(dynamic wb, dynamic app, string sheetHint, out string resolvedAddress) {
            // A blank hint uses the active sheet. A hint that splits as a sheet-qualified address
            // uses only its sheet part; otherwise the trimmed hint is taken as the sheet name.
            dynamic ws;
            if (string.IsNullOrWhiteSpace(sheetHint)) ws = app.ActiveSheet;
            else {
                string bang;
                string local;
                if (ExcelAddresses.TrySplit(sheetHint.Trim(), out bang, out local)) ws = _excelRequireSheet(wb, bang);
                else ws = _excelRequireSheet(wb, sheetHint.Trim());
            }
            string name = Convert.ToString(ws.Name) ?? "";
            // Stays at A1 if UsedRange cannot be read. Otherwise the target is the first row past
            // the used range, in its first column: a used range starting at C3 with 5 rows gives
            // C8.
            int firstRow = 1, firstCol = 1;
            try {
                dynamic ur = ws.UsedRange;
                int ulr = (int) ur.Row;
                firstRow = ulr + (int) ur.Rows.Count;
                firstCol = (int) ur.Column;
            } catch { }
            string addr = ExcelAddresses.ToA1(firstCol, firstRow);
            resolvedAddress = name + "!" + addr;
            return ws.Range[addr];
        }

        private static string _excelDescribeAddress(dynamic range, string requested) {
            try {
                string sheet = Convert.ToString(range.Worksheet.Name) ?? "";
                // Address[false, false] gives an address without $ signs; any failure falls back
                // to the requested text.
                string addr = Convert.ToString(range.Address[false, false]) ?? requested;
                return string.IsNullOrEmpty(sheet) ? addr : sheet + "!" + addr;
            } catch { return requested; }
        }

        internal static string _excelValuesToText(object raw) {
            if (raw == null) return "";
            object[,] arr = raw as object[,];
            if (arr != null) {
                var rows = new List<string>();
                // Bounds are read rather than assumed, because arrays from Excel are usually
                // 1-based.
                int r0 = arr.GetLowerBound(0), r1 = arr.GetUpperBound(0), c0 = arr.GetLowerBound(1), c1 = arr.GetUpperBound(1);
                for (int r = r0; r <= r1; r++) {
                    var cells = new List<string>();
                    for (int c = c0; c <= c1; c++) cells.Add(_excelCellToText(arr[r, c]));
                    rows.Add(string.Join("\t", cells));
                }
                return string.Join("\n", rows);
            }
            return _excelCellToText(raw);
        }

        private static string _excelCellToText(object value) {
            if (value == null) return "";
            // Dates at midnight print as the date alone, and invariant culture keeps the output
            // the same in any locale.
            if (value is DateTime dt) return dt.TimeOfDay == TimeSpan.Zero ? dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : dt.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        private static object[,] _excelStringMatrixToObject(List<List<string>> rows, bool literalStrings) {
            if (rows.Count == 0) throw new OfficeToolArgumentException("values must be a non-empty 2D array");
            // Short rows are padded with empty strings up to the widest row, so [[1,2],[3]] yields
            // a 2x2 matrix.
            int cols = rows.Max(r => r.Count);
            var mat = new object[rows.Count, cols];
            for (int r = 0; r < rows.Count; r++)
                for (int c = 0; c < cols; c++) mat[r, c] = c < rows[r].Count ? _excelTypedCellValue(rows[r][c], literalStrings) : "";
            return mat;
        }
    }
}
