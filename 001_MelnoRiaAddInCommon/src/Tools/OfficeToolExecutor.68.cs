/*
 * Runs an Excel data-validation tool call on one range resolved from the "address" argument. "get"
 * reads the current rule's type and formulas as key=value lines, "clear" deletes the rule, and
 * "apply" replaces it with a new one. Argument checks run first, and in preview mode "clear" and
 * "apply" return a description before the workbook is changed.
 */
using System;
using System.Linq;
using System.Text;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _excelValidation(OfficeToolCall call, dynamic app, dynamic wb)
        {
            call.RequireAction(new[] { "get", "apply", "clear" });
            call.ValidateProperties(new[] { "address", "type", "formula1", "formula2", "operator" });
            string address = call.RequireString("address");
            dynamic target = _excelResolveRange(wb, app, address);

            if (call.Action == "get")
            {
                string typeName = "", f1 = "", f2 = ""; 
                // Reading the rule can throw when the range has none, so the exception is
                // swallowed and "get" still succeeds with empty values.
                try
                {
                    dynamic v = target.Validation;
                    typeName = Convert.ToString(v.Type) ?? "";
                    f1 = Convert.ToString(v.Formula1) ?? "";
                    f2 = Convert.ToString(v.Formula2) ?? "";
                }
                catch { }
                return OfficeToolExecutionResult.Ok("address=" + address + "\ntype=" + typeName + "\nformula1=" + f1 + "\nformula2=" + f2);
            }

            if (call.Action == "clear")
            {
                if (call.Preview) return OfficeToolExecutionResult.Preview("would clear validation at " + address);
                target.Validation.Delete();
                return OfficeToolExecutionResult.Ok("validationCleared address=" + address);
            }

            string typeStr = call.RequireString("type");
            string formula1 = call.RequireString("formula1");
            string formula2 = call.GetString("formula2");
            string opStr = call.GetString("operator");

            int validationType;
            switch (typeStr.Trim().ToLowerInvariant())
            {
                case "list": validationType = 3; break;
                case "whole": validationType = 1; break;
                case "decimal": validationType = 2; break;
                case "textlength": validationType = 6; break;
                default: throw new OfficeToolArgumentException("type must be list|whole|decimal|textLength.");
            }
            if (call.Preview) return OfficeToolExecutionResult.Preview("would apply validation type=" + typeStr + " formula1=" + formula1 + " at " + address);

            // The old rule is removed before adding the new one; a failure here, such as when no
            // rule exists, is ignored.
            try { target.Validation.Delete(); } catch { }

            if (validationType == 3)
            {
                // A literal list such as "a, b,c" is split on commas, trimmed and rejoined with
                // the separator from app.International[5], or a comma if that is null, giving
                // "a,b,c". Text starting with "=" is passed through unchanged.
                if (!formula1.TrimStart().StartsWith("=", StringComparison.Ordinal))
                {
                    string sep = Convert.ToString(app.International[5]) ?? ",";
                    formula1 = string.Join(sep, (formula1.Split(',')).Select(entry => entry.Trim()));
                }
                target.Validation.Add(validationType, 1, 1, formula1);
            }
            else
            {
                // The operator stays 1 unless a non-blank name is mapped through _excelCfOperator;
                // formula2 is passed only when non-blank.
                int oper = 1;
                if (!string.IsNullOrWhiteSpace(opStr)) oper = _excelCfOperator(opStr);
                if (!string.IsNullOrWhiteSpace(formula2))
                {
                    target.Validation.Add(validationType, 1, oper, formula1, formula2);
                }
                else
                {
                    target.Validation.Add(validationType, 1, oper, formula1);
                }
            }

            return OfficeToolExecutionResult.Ok("validationApplied type=" + typeStr + " address=" + address);
        }
    }
}
