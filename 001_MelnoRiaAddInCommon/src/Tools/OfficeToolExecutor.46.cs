/*
 * Runs the excel_workbook tool against a live workbook, and every action is checked against the
 * allowed actions and properties first. The get action returns a digest built from the workbook
 * and the active sheet's name. The update action applies calculation mode, recalculation,
 * protection and a workbook property bag, and collects a label for each change. With preview set,
 * update skips every write but still builds the same labels. The export action writes an .xlsx
 * copy into a new folder and rejects preview.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// The named-tool executor over the live Office objects. It uses late binding, so each action
    /// reads/writes properties and calls methods by name.
    /// </summary>
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _excelWorkbook(OfficeToolCall call, dynamic app, dynamic wb)
        {
            call.RequireAction("get", "update", "export");
            call.ValidateProperties("calculation", "calculate", "protect", "password", "format", "fileId", "workbook");

            // Export branches off before any update property is read, so an export call never
            // changes the workbook.
            if (call.Action == "export")
            {
                return _excelWorkbookExport(call, wb);
            }

            if (call.Action == "get")
            {
                string calculation = "";
                // If reading the active sheet's name throws, the digest is still built with an
                // empty string.
                try { calculation = Convert.ToString(app.ActiveSheet.Name) ?? ""; } catch { }
                return OfficeToolExecutionResult.Ok(OfficeDigests.BuildExcel(wb, calculation));
            }

            var changed = new List<string>();

            string want = call.GetString("calculation");
            // A missing or blank calculation property leaves the mode untouched.
            if (!string.IsNullOrWhiteSpace(want))
            {
                int xl;
                // Matching trims and ignores case, so " Manual " gives -4135, while the label
                // below keeps the text as given.
                switch (want.Trim().ToLowerInvariant())
                {
                    case "automatic": xl = -4105; break; // xlCalculationAutomatic
                    case "manual": xl = -4135; break; // xlCalculationManual
                    case "semiautomatic": xl = 2; break; // xlCalculationSemiautomatic
                    default: throw new OfficeToolArgumentException("calculation must be automatic|manual|semiautomatic.");
                }
                if (!call.Preview)
                {
                    app.Calculation = xl;
                }
                changed.Add("calculation=" + want);
            }
            // calculate=false is accepted but adds no label, so on its own it leads to the failure
            // below.
            if (call.TryGetBool("calculate", out bool calculate) && calculate)
            {
                if (!call.Preview)
                {
                    app.Calculate();
                }
                changed.Add("calculate");
            }

            // This check runs after calculation and calculate are handled, so without preview
            // those may already be applied when it throws.
            if (call.HasProperty("password") && !call.HasProperty("protect"))
            {
                throw new OfficeToolArgumentException("password= is only valid with excel_workbook action=update protect=true|false. It is not a free workbook property.");
            }

            if (call.TryGetBool("protect", out bool protect))
            {
                // A blank password falls through to the parameterless Protect or Unprotect call.
                string password = call.GetString("password");
                if (!call.Preview)
                {
                    if (protect)
                    {
                        if (!string.IsNullOrWhiteSpace(password))
                        {
                            wb.Protect(Password: password);
                        }
                        else
                        {
                            wb.Protect();
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(password))
                    {
                        wb.Unprotect(Password: password);
                    }
                    else
                    {
                        wb.Unprotect();
                    }
                }
                changed.Add($"protect={protect}");
            }
            // The bag's labels are merged into the same list, with the preview flag passed
            // through.
            changed.AddRange(_applyObjectBag(wb, call, "workbook", call.Preview));

            // An update that produced no labels fails, for example one with only calculate=false.
            if (changed.Count == 0)
            {
                return OfficeToolExecutionResult.Fail("action=update needs calculation, calculate, protect or workbook={…}.");
            }
            if (call.Preview)
            {
                return OfficeToolExecutionResult.Preview("would update workbook: " + string.Join(", ", changed));
            }
            return OfficeToolExecutionResult.Ok("workbookUpdated " + string.Join(" ", changed));
        }

        private static OfficeToolExecutionResult _excelWorkbookExport(OfficeToolCall call, dynamic wb)
        {
            if (call.Preview)
            {
                throw new OfficeToolArgumentException("preview has no meaning for an export — it copies the workbook and changes nothing.");
            }
            // An absent format defaults to xlsx, and any other value is rejected.
            string format = (call.GetString("format") ?? "xlsx").Trim().ToLowerInvariant();
            if (format != "xlsx")
            {
                throw new OfficeToolArgumentException("excel_workbook export format must be xlsx.");
            }

            string folder = OfficeFileExport.NewFolder();
            string destination = Path.Combine(folder, OfficeFileExport.DestinationName(Convert.ToString(wb.Name), "workbook.xlsx"));
            // If the chosen name lacks .xlsx, its extension is replaced, so "report.xlsm" becomes
            // "report.xlsx".
            if (!destination.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                destination = Path.ChangeExtension(destination, ".xlsx");
            }
            // SaveCopyAs keeps the workbook's own format, so a workbook that is not an .xlsx
            // (xlOpenXMLWorkbook, 51) is copied under its own extension, opened from there and
            // saved again as .xlsx.
            if (Convert.ToInt32(wb.FileFormat) == 51)
            {
                wb.SaveCopyAs(destination);
            }
            else
            {
                // The temporary copy gets a random name in the export folder and keeps the
                // workbook's own extension, so Excel opens it in that format.
                string copy = Path.Combine(folder, Guid.NewGuid().ToString("N") + Path.GetExtension(Convert.ToString(wb.Name)));
                wb.SaveCopyAs(copy);
                dynamic opened = wb.Application.Workbooks.Open(copy);
                // The reopened copy is closed without saving even if SaveAs throws, but then the
                // temporary file is not deleted.
                try { opened.SaveAs(destination, 51); }
                finally { opened.Close(false); }
                File.Delete(copy);
            }
            return OfficeFileExport.OkWithArtifact(destination, "exported=1 format=xlsx name=" + Path.GetFileName(destination));
        }
    }
}
