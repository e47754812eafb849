/*
 * Applies fill color, line color and arrowhead styles to a late-bound shape object, appending a
 * "name=value" entry to the caller's list for each setting supplied. In preview mode the entries
 * are still recorded, but the shape's properties are not written.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MelnoRia.AddIn.Common.Tools {
    public static partial class OfficeToolExecutor {
        private static void _applyShapeFillLine(dynamic shape, string fillColor, string lineColor, List<string> changed, bool preview) {
            if (!string.IsNullOrWhiteSpace(fillColor)) {
                changed.Add("fill=" + fillColor);
                if (!preview) {
                    // A clear color hides the fill (0). Any other color makes it visible (-1) and
                    // solid before the RGB value is set.
                    if (ExcelOleColor.IsClear(fillColor)) shape.Fill.Visible = 0;
                    else { shape.Fill.Visible = -1; shape.Fill.Solid(); shape.Fill.ForeColor.RGB = ExcelOleColor.Parse(fillColor); }
                }
            }
            if (!string.IsNullOrWhiteSpace(lineColor)) {
                changed.Add("line=" + lineColor);
                if (!preview) {
                    if (ExcelOleColor.IsClear(lineColor)) shape.Line.Visible = 0;
                    else { shape.Line.Visible = -1; shape.Line.ForeColor.RGB = ExcelOleColor.Parse(lineColor); }
                }
            }
        }

        private static void _applyArrowheads(dynamic shape, OfficeToolCall call, List<string> changed, bool preview) {
            // The end arrow is handled first, so the list shows endArrow before beginArrow.
            _applyOneArrowhead(shape, call, "endArrow", changed, preview, begin: false);
            _applyOneArrowhead(shape, call, "beginArrow", changed, preview, begin: true);
        }

        private static void _applyOneArrowhead(dynamic shape, OfficeToolCall call, string name, List<string> changed, bool preview, bool begin) {
            string value = call.GetString(name);
            if (string.IsNullOrWhiteSpace(value)) return;
            // The style is looked up before the preview check, so a preview runs the same lookup
            // as a real apply.
            int style = _arrowheadStyle(value);
            // The recorded value is trimmed and lowercased, so " Triangle " is recorded as
            // "endArrow=triangle".
            changed.Add(name + "=" + value.Trim().ToLowerInvariant());
            if (preview) return;
            if (begin) shape.Line.BeginArrowheadStyle = style;
            else shape.Line.EndArrowheadStyle = style;
        }
    }
}
