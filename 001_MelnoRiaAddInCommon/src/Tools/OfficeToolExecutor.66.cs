/*
 * Creates a shape on a worksheet from a tool call. It reads the shape type, optional text and a
 * size (defaulting to 160 by 80), then places the shape at a cell address's top-left or at
 * explicit left/top values. In preview mode it only describes what it would create. Otherwise it
 * adds the shape, then applies text, fill/line and font colour; if any of these steps fails, the
 * new shape is deleted before the error propagates, so no half-configured shape is left behind.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _excelShapeCreate(
            OfficeToolCall call, dynamic app, dynamic wb, dynamic sheet, string sheetName)
        {
            string shapeType = call.RequireString("shapeType").Trim();
            string kind = shapeType.ToLowerInvariant();
            string text = call.GetString("text");
            float width = (float)(call.TryGetDouble("width", out double w) ? w : 160);
            float height = (float)(call.TryGetDouble("height", out double h) ? h : 80);

            float left;
            float top;
            string place;
            string address = call.GetString("address");
            if (!string.IsNullOrWhiteSpace(address))
            {
                dynamic range = _excelResolveRange(wb, app, address);
                // The address may name a different sheet, so the target sheet and its reported
                // name switch to the range's worksheet, keeping the passed name if the conversion
                // yields null.
                sheet = range.Worksheet;
                sheetName = (string)(Convert.ToString(sheet.Name) ?? sheetName);
                left = (float)range.Left;
                top = (float)range.Top;
                place = "address=" + address;
            }
            else if (call.TryGetDouble("left", out double l) && call.TryGetDouble("top", out double t))
            {
                left = (float)l;
                top = (float)t;
                place = string.Format(
                    "absolute left={0:0.#} top={1:0.#}", l, t);
            }
            else
            {
                throw OfficeToolArgumentException.ForRule("PLACE_REQUIRED",
                    "create needs address= (anchor cell, shape top-left) or absolute left= and top=.");
            }

            // Preview returns before anything is added, so no shape ever needs deleting in this
            // mode.
            if (call.Preview)
                return OfficeToolExecutionResult.Preview(string.Format(
                    "would create {0} on sheet={1} at left={2:0.#} top={3:0.#} ", shapeType, sheetName, left, top)
                    + string.Format(
                    "{0:0.#}x{1:0.#} place={2}", width, height, place));

            dynamic shape;
            switch (kind)
            {
                case "textbox":
                    shape = ((dynamic)sheet).Shapes.AddTextbox(1, left, top, width, height);
                    break;
                case "line":
                    // AddLine takes two endpoints, so width and height act as offsets: left 10,
                    // top 20 with the default 160x80 gives a line from (10,20) to (170,100).
                    shape = ((dynamic)sheet).Shapes.AddLine(left, top, left + width, top + height);
                    break;
                default:
                    // Only the switch uses the lowercased kind; the mapping receives the trimmed
                    // type as given.
                    shape = ((dynamic)sheet).Shapes.AddShape(_autoShapeTypeFor(shapeType), left, top, width, height);
                    break;
            }
            if (!string.IsNullOrWhiteSpace(text))
            {
                // Text is set after creation, so a shape type that rejects text is deleted again
                // and reported as an argument error.
                try { shape.TextFrame2.TextRange.Text = text; }
                catch { shape.Delete(); throw new OfficeToolArgumentException("shapeType=" + shapeType + " cannot carry text."); }
            }

            var notes = new List<string>();
            try { _applyShapeFillLine(shape, call.GetString("fill"), call.GetString("line"), notes, preview: false); }
            catch { shape.Delete(); throw; }
            string fontColor = call.GetString("fontColor");
            if (!string.IsNullOrWhiteSpace(fontColor))
            {
                // Argument exceptions, such as from colour parsing, keep their own message; any
                // other failure is reported as a missing text frame.
                try { shape.TextFrame2.TextRange.Font.Fill.ForeColor.RGB = ExcelOleColor.Parse(fontColor); }
                catch (OfficeToolArgumentException) { shape.Delete(); throw; }
                catch { shape.Delete(); throw new OfficeToolArgumentException("shapeType=" + shapeType + " has no text frame for fontColor."); }
            }

            // The reported index is the sheet's shape count after the add.
            int shapeIndex = (int)((dynamic)sheet).Shapes.Count;
            return OfficeToolExecutionResult.Ok(string.Format(
                "shapeCreated sheet={0} shapeIndex={1} type={2} place={3}",
                sheetName, shapeIndex, shapeType, place));
        }
    }
}
