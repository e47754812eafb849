/*
 * Routes an Excel tool call to the handler for its resource, run against the active workbook of
 * the Excel application resolved in process. Every handler receives the same call, application and
 * workbook. A helper turns a 1-based column index into a column letter for chart value ranges.
 */
using System;
using System.Text.Json;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        /// <summary>
        /// Accepts only 1 through 26. Below 1 counts as a caller error and throws
        /// ArgumentOutOfRangeException. Above 26 is reported as a user argument error about values=
        /// for powerpoint_chart, so an index of 27 fails before SheetStructure._colLetters is
        /// called.
        /// </summary>
        private static string _excelColumnLetter(int columnIndex1Based)
        {
            if (columnIndex1Based < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(columnIndex1Based));
            }

            if (columnIndex1Based > 26)
            {
                throw new OfficeToolArgumentException("values= may have at most 26 columns for powerpoint_chart.");
            }

            return SheetStructure._colLetters(columnIndex1Based);
        }

        private static OfficeToolExecutionResult _executeExcel(OfficeToolCall call)
        {
            dynamic application = InProcessOffice.ResolveApplication("excel");
            // With no workbook open this throws instead of returning a Fail result, so no handler
            // ever receives a null workbook.
            dynamic workbook = application.ActiveWorkbook ?? throw new InvalidOperationException("No active Excel workbook.");

            switch (call.Resource)
            {
                case "workbook":
                    return _excelWorkbook(call, application, workbook);
                case "worksheet":
                    return _excelWorksheet(call, application, workbook);
                case "range":
                    return _excelRange(call, application, workbook);
                case "format":
                    return _excelFormat(call, application, workbook);
                case "listobject":
                    return _excelListObject(call, application, workbook);
                case "filter":
                    return _excelFilter(call, application, workbook);
                case "name":
                    return _excelName(call, application, workbook);
                case "style":
                    return _excelStyle(call, application, workbook);
                case "conditionalformat":
                    return _excelConditionalFormat(call, application, workbook);
                case "pivot":
                    return _excelPivot(call, application, workbook);
                case "chart":
                    return _excelChart(call, application, workbook);
                case "shape":
                    return _excelShape(call, application, workbook);
                case "pagesetup":
                    return _excelPageSetup(call, application, workbook);
                case "validation":
                    return _excelValidation(call, application, workbook);
                case "comment":
                    return _excelComment(call, application, workbook);
                // The switch compares strings exactly, so an unknown resource or a different
                // casing such as "Range" ends here as a Fail result, not an exception.
                default:
                    return OfficeToolExecutionResult.Fail("Unknown Excel resource: " + call.Resource);
            }
        }
    }
}
