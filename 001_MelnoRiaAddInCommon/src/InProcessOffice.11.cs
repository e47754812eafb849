/*
 * Reads the active Excel workbook, sheet and selection through late-bound dynamic calls and
 * returns them as one anonymous object tagged "excel"/"workbook", with a workbook digest built by
 * OfficeDigests.BuildExcel. Selection trouble only blanks the selection fields, while any other
 * failure is logged as a warning and gives null.
 */
using System;

namespace MelnoRia.AddIn.Common
{
    public static partial class InProcessOffice
    {
        // ==================== Excel ====================

        private static object ReadExcel(object appObj)
        {
            try
            {
                // Members on the dynamic app resolve at runtime, so a missing workbook or sheet
                // throws into the outer catch.
                dynamic app = appObj;
                dynamic wb = app.ActiveWorkbook;
                string wbName = Convert.ToString(wb.Name) ?? "";
                dynamic ws = app.ActiveSheet;
                string wsName = Convert.ToString(ws.Name) ?? "";
                string addr = "";
                string value = "";
                // If reading the selection throws, addr and value stay empty and the workbook data
                // is still returned.
                try
                {
                    dynamic sel = app.Selection;
                    addr = Convert.ToString(sel.Address) ?? "";
                    // The value is cut to 2000 characters. Several cells give a 2D array, read as
                    // rows of tab-separated cells.
                    object selected = sel.Value2;
                    value = Truncate((selected is object[,] ? Tools.OfficeToolExecutor._excelValuesToText(selected) : Convert.ToString(selected)) ?? "", 2000);
                }
                catch { }
                return new {
                    bag = "excel",
                    col = "workbook",
                    doc = wbName,
                    value = Tools.OfficeDigests.BuildExcel(wb, wsName),
                    sheet = wsName,
                    selection = addr,
                    selectedValue = value
                };
            }
            catch (Exception ex) { MelnoRia.Core.Logging.SupportLog.Warn("excel", "ReadExcel failed: " + ex.Message); return null; }
        }
    }
}
