/*
 * Builds short text digests of an Excel used range through late-bound COM calls. The helpers read
 * cells one at a time through Cells[row, col], and where a read is wrapped in try, a failed read
 * counts as null. Work is capped by MaxHeaderCells or fixed row limits, so large sheets stay
 * cheap. The header and column-type strings join their values with "|" and end with "…" when
 * columns were cut off. Fill colors are collected into a matrix and handed to
 * SheetStructure.FillBandList together with the range's sheet position.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class OfficeDigests
    {
        /// <summary>
        /// Returns one inferred kind per column of the given 1-based row, with at most
        /// MaxHeaderCells entries.
        /// </summary>
        static List<string> _excelRowKinds(dynamic usedRange, int row, int cols)
        {
            var kinds = new List<string>();
            var maxCol = Math.Min(cols, MaxHeaderCells);
            for (var col = 1; col <= maxCol; col++)
            {
                object val = null;
                try { val = usedRange.Cells[row, col].Value2; } catch { }
                kinds.Add(_excelInferType(val));
            }
            return kinds;
        }

        static string _excelHeaderRow(dynamic usedRange, int cols)
        {
            var parts = new List<string>();
            var maxCol = Math.Min(cols, MaxHeaderCells);
            for (var col = 1; col <= maxCol; col++)
            {
                object val = null;
                try { val = usedRange.Cells[1, col].Value2; } catch { }
                var text = _excelCellText(val);
                // Blank headers become "-" so that each slot in the joined string still lines up
                // with its column.
                parts.Add(string.IsNullOrWhiteSpace(text) ? "-" : _shorten(text, 24));
            }
            if (cols > MaxHeaderCells)
                parts.Add("…");
            return string.Join("|", parts);
        }

        static string _excelColumnTypes(dynamic usedRange, int rows, int cols)
        {
            var parts = new List<string>();
            var maxCol = Math.Min(cols, MaxHeaderCells);
            // Samples data rows 2 through 9, skipping row 1 as the header; for example, rows=5
            // scans rows 2 to 5.
            var maxRow = Math.Min(rows, 9);
            for (var col = 1; col <= maxCol; col++)
            {
                // A column stays "empty" only if every sampled cell is empty; otherwise the type
                // of the first non-empty cell wins.
                string best = "empty";
                for (var row = 2; row <= maxRow; row++)
                {
                    object val = null;
                    try { val = usedRange.Cells[row, col].Value2; } catch { }
                    var t = _excelInferType(val);
                    if (t != "empty")
                    {
                        best = t;
                        break;
                    }
                }
                parts.Add(best);
            }
            if (cols > MaxHeaderCells)
                parts.Add("…");
            return string.Join("|", parts);
        }

        static bool _excelHasFormulas(dynamic usedRange)
        {
            try
            {
                // This is Excel's cell-type value for formula cells, and when no cell matches, the
                // catch returns false.
                const int xlCellTypeFormulas = -4123;
                var formulas = usedRange.SpecialCells(xlCellTypeFormulas);
                return formulas != null && (int)formulas.Count > 0;
            }
            catch { return false; }
        }

        static string _excelFillBands(dynamic usedRange, int rows, int cols)
        {
            // The range's sheet row and column go to FillBandList together with the range-relative
            // fill matrix.
            var firstRow = (int)usedRange.Row;
            var firstCol = (int)usedRange.Column;
            var scanRows = Math.Min(rows, 40);
            var scanCols = Math.Min(cols, MaxFillCols);
            var fillMatrix = new List<string[]>();
            for (var row = 1; row <= scanRows; row++)
            {
                var line = new string[scanCols];
                for (var col = 1; col <= scanCols; col++)
                {
                    string fc = _excelCellFill(usedRange.Cells[row, col]);
                    line[col - 1] = fc;
                }
                fillMatrix.Add(line);
            }
            // Asks for at most 8 bands, and any further bands counted in fillMore are added as
            // "|+n".
            var rel = SheetStructure.FillBandList(fillMatrix, firstRow, firstCol, 8, out var fillMore);
            if (fillMore > 0)
                rel += $"|+{fillMore}";
            return rel;
        }
    }
}
