/*
 * Runs one Excel range tool call. It checks the action and properties, then finds the target range
 * either from an explicit address or just after the sheet's used range. It then branches to
 * export, read, row or column insert or delete, or a write from an inbound file table, a values
 * matrix or a formulas matrix. Each changing branch checks call.Preview before touching the
 * workbook and returns a description instead. The address string is rewritten along the way, so
 * results report the range that was actually resolved.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        /// <summary><c>excelRange</c>: resolves the range by address (or after the used
        /// range). action=get → Value/Formula of the range as text; action=update →
        /// set values, formulas or an imported fileId table; insert/delete rows or
        /// columns; export. Changing actions honour preview.</summary>
        private static OfficeToolExecutionResult _excelRange(OfficeToolCall call, dynamic app, dynamic wb)
        {
            // Any action not matched by an earlier branch below falls through to the update path
            // at the end.
            call.RequireAction("get", "update", "insertrows", "deleterows",
                "insertcolumns", "deletecolumns", "export");
            call.ValidateProperties("address", "values", "formulas", "count", "position", "fileId", "format");
            string position = PlacementContract.NormalizePosition(call.GetString("position"));

            string address;
            dynamic targetRange;
            // In after-used or end placement the address is optional, and the resolver replaces
            // it, through the out parameter, with a description of the range it chose.
            if (position == PlacementContract.AfterUsed || position == PlacementContract.End)
            {
                address = call.GetString("address") ?? "";
                targetRange = _excelResolveAfterUsed(wb, app, address, out address);
            }
            else
            {
                // Every other placement needs an explicit address, and the reported address is
                // re-described from the resolved range.
                address = call.RequireString("address");
                targetRange = _excelResolveRange(wb, app, address);
                address = _excelDescribeAddress(targetRange, address);
            }

            if (call.Action == "export")
                return _excelRangeExport(call, app, targetRange, address);

            if (call.Action == "get")
            {
                dynamic values = targetRange.Value;
                dynamic formulas = null;
                // Reading formulas is best-effort; a failure leaves null, so get still returns the
                // values.
                try { formulas = targetRange.Formula; } catch { }
                return OfficeToolExecutionResult.Ok(
                    "address=" + address + "\nvalues=" + _shorten(_excelValuesToText(values), 4000) +
                    "\nformulas=" + _shorten(_excelValuesToText(formulas), 4000));
            }

            if (call.Action == "insertrows" || call.Action == "deleterows" ||
                call.Action == "insertcolumns" || call.Action == "deletecolumns")
            {
                int count = 1;
                double countValue;
                // The count is truncated and clamped to at least 1: count=2.7 gives 2, and count=0
                // or -3 gives 1. A missing count keeps the default of 1.
                if (call.TryGetDouble("count", out countValue)) count = Math.Max(1, (int)countValue);
                if (call.Preview) return OfficeToolExecutionResult.Preview(
                    string.Format("would {0} count={1} at {2}", call.Action, count, address));

                // Each pass takes the range again at the same address, since a deleted range is
                // gone, and an inserted or deleted row or column moves the rest, so every pass
                // acts at the same address. A multi-row or multi-column range changes that many
                // per pass: count=2 on a 3-row range inserts 6 rows.
                dynamic sheet = targetRange.Worksheet;
                string cells = Convert.ToString(targetRange.Address);
                for (int i = 0; i < count; i++)
                {
                    targetRange = sheet.Range[cells];
                    switch (call.Action)
                    {
                        case "insertrows": targetRange.EntireRow.Insert(); break;
                        case "deleterows": targetRange.EntireRow.Delete(); break;
                        case "insertcolumns": targetRange.EntireColumn.Insert(); break;
                        default: targetRange.EntireColumn.Delete(); break;
                    }
                }
                return OfficeToolExecutionResult.Ok(string.Format("{0}={1} address={2}", call.Action, count, address));
            }

            bool hasValues = call.HasProperty("values");
            bool hasFormulas = call.HasProperty("formulas");
            // A fileId import is used only when neither values nor formulas are given; if both
            // fileId and values are sent, the values path below wins.
            if (OfficeFileExport.HasInbound(call) && !hasValues && !hasFormulas)
            {
                // The table is converted with the flag set to true, the same flag the values path
                // passes, so imported cells are treated like a values= matrix.
                object[,] imported = _excelStringMatrixToObject(
                    OfficeFileExport.ReadTable(OfficeFileExport.ResolveInbound(call)), true);
                if (position == PlacementContract.AfterUsed || position == PlacementContract.End)
                {
                    // Resize keeps the top-left cell and takes the table's shape: a 5x3 table
                    // makes a 5-row, 3-column range starting at the resolved cell.
                    targetRange = targetRange.Resize[imported.GetLength(0), imported.GetLength(1)];
                    address = _excelDescribeAddress(targetRange, address);
                }
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview(string.Format(
                        "would write fileId table {0}x{1} at {2}",
                        imported.GetLength(0), imported.GetLength(1), address));
                // The whole table is written in a single Value2 assignment.
                targetRange.Value2 = imported;
                return OfficeToolExecutionResult.Ok(string.Format(
                    "rangeUpdated address={0} rows={1} cols={2}", address, imported.GetLength(0), imported.GetLength(1)));
            }

            // The check is true when both values and formulas are given and when neither is, so
            // each of those cases is rejected.
            if (hasValues == hasFormulas)
                throw new OfficeToolArgumentException(
                    "action=update needs exactly one of values= or formulas= (2D array), or fileId=.");

            object[,] matrix = _excelStringMatrixToObject(
                hasValues ? call.RequireStringMatrix("values") : call.RequireStringMatrix("formulas"),
                hasValues);
            if (position == PlacementContract.AfterUsed || position == PlacementContract.End)
            {
                int rows = matrix.GetLength(0), cols = matrix.GetLength(1);
                // Only after-used or end placement resizes to the matrix shape; an explicit
                // address keeps the range as the caller gave it.
                targetRange = targetRange.Resize[rows, cols];
                address = _excelDescribeAddress(targetRange, address);
            }
            if (call.Preview)
            {
                dynamic before = null;
                // The before snapshot reads Value2 or Formula to match the kind being written, and
                // it stays null if that read fails.
                try { before = hasValues ? targetRange.Value2 : targetRange.Formula; } catch { }
                return OfficeToolExecutionResult.Preview("would update " +
                    (hasValues ? "values" : "formulas") + " address=" + address +
                    (position != null ? " position=" + position : "") +
                    "\n- before: " + _shorten(_excelValuesToText(before), TextPreviewChars) +
                    "\n+ after:  " + _shorten(_excelValuesToText(matrix), TextPreviewChars));
            }
            // Values go in one bulk assignment. Formulas are set cell by cell, and Cells is
            // 1-based, so matrix[0,0] lands in Cells[1,1] and matrix[1,2] in Cells[2,3].
            if (hasValues) targetRange.Value2 = matrix;
            else
            {
                for (int r = 0; r < matrix.GetLength(0); r++)
                    for (int c = 0; c < matrix.GetLength(1); c++)
                        targetRange.Cells[r + 1, c + 1].Formula = matrix[r, c];
            }
            // The position is appended only when one was given, as in the preview text above.
            return OfficeToolExecutionResult.Ok("changed=1 address=" + address +
                (position != null ? " position=" + position : "") +
                " kind=" + (hasValues ? "values" : "formulas") + " " +
                string.Format("rows={0} cols={1}", matrix.GetLength(0), matrix.GetLength(1)));
        }
    }
}
