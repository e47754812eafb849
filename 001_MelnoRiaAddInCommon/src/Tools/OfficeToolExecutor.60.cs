/*
 * Lists, clears or adds conditional-format rules on an Excel range given by address. The action
 * and allowed property names are checked first, then the address is resolved to a range. The clear
 * and apply paths return a preview message instead of changing the workbook when the call asks for
 * a preview. A new rule gets its fill color from the fill text.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _excelConditionalFormat(OfficeToolCall call, dynamic app, dynamic wb) {
            call.RequireAction("list", "apply", "clear");
            call.ValidateProperties("address", "type", "operator", "formula1", "formula2", "fill");
            string address = call.RequireString("address");
            dynamic rng = _excelResolveRange(wb, app, address);

            if (call.Action == "list") {
                List<string> lines = new List<string>();
                int n = rng.FormatConditions.Count;
                // FormatConditions is indexed from 1. The loop stops at MaxResults, so the
                // reported count is the number listed: with 10 rules and MaxResults 3 the header
                // says conditionalFormats=3.
                for (int i = 1; i <= n && lines.Count < call.MaxResults; i++) {
                    dynamic fc = rng.FormatConditions.Item(i);
                    string t = "", f1 = "";
                    // Each property read is wrapped on its own, so a failing read leaves that
                    // field empty and the listing goes on.
                    try { t = Convert.ToString(fc.Type) ?? ""; } catch { }
                    try { f1 = Convert.ToString(fc.Formula1) ?? ""; } catch { }
                    lines.Add($"index={i} type={t} formula1={f1}");
                }
                return OfficeToolExecutionResult.Ok(
                    $"conditionalFormats={lines.Count} address={address}\n" + string.Join("\n", lines));
            }

            if (call.Action == "clear") {
                if (call.Preview) {
                    return OfficeToolExecutionResult.Preview("would clear conditional formats at " + address);
                }
                // Delete acts on the whole collection, removing every rule on the range at once.
                rng.FormatConditions.Delete();
                return OfficeToolExecutionResult.Ok("conditionalFormatsCleared address=" + address);
            }

            // These values are checked before the preview check, so a preview is still rejected
            // when type, formula1 or fill is missing.
            string type = call.RequireString("type");
            string formula1 = call.RequireString("formula1");
            string formula2 = call.GetString("formula2");
            string fill = call.RequireString("fill");
            string oper = call.GetString("operator");

            if (call.Preview) {
                return OfficeToolExecutionResult.Preview(
                    "would apply conditionalFormat type=" + type + " formula1=" + formula1 + " fill=" + fill + " at " + address);
            }

            // xlCellValue = 1
            if (string.Equals(type, "cellValue", StringComparison.OrdinalIgnoreCase)) {
                if (string.IsNullOrWhiteSpace(oper)) {
                    throw new OfficeToolArgumentException("operator is required for type=cellValue.");
                }
                int oc = _excelCfOperator(oper);
                dynamic fc;
                // formula2 is passed as a fourth argument only when it is non-blank; otherwise the
                // three-argument Add is used.
                if (!string.IsNullOrWhiteSpace(formula2)) {
                    fc = rng.FormatConditions.Add(1, oc, formula1, formula2);
                } else {
                    fc = rng.FormatConditions.Add(1, oc, formula1);
                }
                fc.Interior.Color = ExcelOleColor.Parse(fill);
            } else if (string.Equals(type, "expression", StringComparison.OrdinalIgnoreCase)) {
                // xlExpression = 2
                dynamic fc = rng.FormatConditions.Add(2, Type.Missing, formula1);
                fc.Interior.Color = ExcelOleColor.Parse(fill);
            } else {
                // Matching is case-insensitive, so "CellValue" is accepted, while any other type
                // throws here.
                throw new OfficeToolArgumentException("type must be cellValue or expression.");
            }
            return OfficeToolExecutionResult.Ok("conditionalFormatApplied type=" + type + " address=" + address);
        }
    }
}
