/*
 * Runs Excel cell-style tool calls against a workbook through late-bound COM objects. The action
 * picks one branch: list enumerates the workbook's styles, get reports one style's font, apply
 * assigns a named style to a resolved range, and create adds a new style and sets its font and
 * extra properties. Every action except list requires a name. Apply and create return a preview
 * message instead of changing the workbook when Preview is set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _excelStyle(OfficeToolCall call, dynamic app, dynamic wb)
        {
            call.RequireAction("list", "get", "apply", "create");
            call.ValidateProperties("name", "address", "fontName", "fontSize", "bold", "style");
            var name = "";
            dynamic style;
            if (call.Action == "list")
            {
                var lines = new List<string>();
                // The Styles collection is indexed from 1, and the loop stops at the end of the
                // collection or at MaxResults lines, whichever comes first; for example, 50 styles
                // with MaxResults 20 yields "styles=20" and 20 lines.
                for (int count = (int)wb.Styles.Count, i = 1; i <= count && lines.Count < call.MaxResults; i++)
                {
                    var s = wb.Styles[i];
                    string styleName = Convert.ToString(s.Name) ?? "";
                    var builtIn = false;
                    // If reading BuiltIn fails, the style is reported as builtIn=false.
                    try { builtIn = (bool)s.BuiltIn; } catch { }
                    lines.Add("name=" + styleName + " builtIn=" + builtIn);
                }
                return OfficeToolExecutionResult.Ok("styles=" + lines.Count + "\n" + string.Join("\n", lines));
            }
            // The name is read only after list has returned, so list needs no name.
            name = call.RequireString("name");
            if (call.Action == "get")
            {
                var s = wb.Styles[name];
                var info = "name=" + (string)Convert.ToString(s.Name) + "\n" +
                           "fontName=" + (string)Convert.ToString(s.Font.Name) + "\n" +
                           "fontSize=" + (object)s.Font.Size + "\n" +
                           "bold=" + (object)s.Font.Bold;
                return OfficeToolExecutionResult.Ok(info);
            }
            if (call.Action == "apply")
            {
                var address = call.RequireString("address");
                // The range is resolved before the preview check, so an unresolvable address fails
                // even in preview.
                dynamic range = _excelResolveRange(wb, app, address);
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview("would apply style=" + name + " to " + address);
                range.Style = name;
                return OfficeToolExecutionResult.Ok("styleApplied=" + name + " address=" + address);
            }
            // Only create reaches this point, because RequireAction limits the actions to four.
            if (call.Preview)
            {
                var requestedStyle = OfficePropertyBag.Read(call, "style", "style");
                var stylePreview = OfficePropertyBag.PreviewLines(requestedStyle, "style");
                return OfficeToolExecutionResult.Preview("would create style=" + name + (stylePreview.Count == 0 ? "" : ": " + string.Join(", ", stylePreview)));
            }
            style = wb.Styles.Add(name);
            var fontName = call.GetString("fontName");
            if (!string.IsNullOrWhiteSpace(fontName))
                style.Font.Name = fontName;
            double fs;
            // Font size and bold are set only when the Try methods succeed.
            if (call.TryGetDouble("fontSize", out fs)) style.Font.Size = fs;
            bool bold;
            if (call.TryGetBool("bold", out bold)) style.Font.Bold = bold;
            // Any remaining "style" properties are applied, and their detail lines are appended to
            // the result.
            List<string> detail = _applyObjectBag(style, call, "style", false);
            return OfficeToolExecutionResult.Ok("styleCreated=" + name + (detail.Count == 0 ? "" : " " + string.Join(" ", detail)));
        }
    }
}
