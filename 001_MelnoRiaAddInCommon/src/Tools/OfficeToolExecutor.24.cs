/*
 * Applies formatting to one PowerPoint shape. It either writes each requested property through
 * late-bound COM or, in preview mode, only records it. Every accepted property adds a "name=value"
 * entry to a change list, and that list decides the result. Text properties come first because
 * they need a text frame, then position and size, fill and outline, and finally the "shape" and
 * "font" bags.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using RuntimeBinderException = Microsoft.CSharp.RuntimeBinder.RuntimeBinderException;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _powerpointFormat(OfficeToolCall call, dynamic app, dynamic pres)
        {
            call.RequireAction("apply");
            call.ValidateProperties("index", "shapeIndex",
                "bold", "fontName", "fontSize", "fontColor",
                "left", "top", "width", "height", "fill", "line",
                "shape", "font", "design", "layout");

            dynamic slide;
            string target;
            // _powerpointShapeSurface returns the object whose Shapes collection is indexed below.
            // It also sets target, the label used in every result message.
            slide = _powerpointShapeSurface(call, pres, out target);
            int shapeIndex = call.RequireInt("shapeIndex");
            // The index goes straight to the COM Shapes collection, which is 1-based, so
            // shapeIndex 1 is the first shape.
            dynamic shape = slide.Shapes[shapeIndex];
            var changed = new List<string>();

            if (call.HasProperty("bold") ||
                call.HasProperty("fontName") ||
                call.HasProperty("fontSize") ||
                call.HasProperty("fontColor") ||
                call.HasProperty("font"))
            {
                // HasTextFrame is an Office tri-state where -1 means true. Any other value refuses
                // the call before any property has been written.
                int hasText = (int)shape.HasTextFrame;
                if (hasText != -1)
                    return OfficeToolExecutionResult.Fail("shape=" + shapeIndex + " has no text frame");

                dynamic font = shape.TextFrame.TextRange.Font;
                bool bold;
                if (call.TryGetBool("bold", out bold))
                {
                    // The entry is recorded even in preview, so the preview text and the success
                    // count list the same changes. Only the write is skipped when Preview is set.
                    changed.Add("bold=" + bold);
                    if (!call.Preview)
                        font.Bold = bold ? -1 : 0;
                }

                string fontName = call.GetString("fontName");
                if (!string.IsNullOrWhiteSpace(fontName))
                {
                    changed.Add("fontName=" + fontName);
                    if (!call.Preview)
                        font.Name = fontName;
                }

                double size;
                if (call.TryGetDouble("fontSize", out size))
                {
                    changed.Add("fontSize=" + size);
                    if (!call.Preview)
                        font.Size = size;
                }

                string color = call.GetString("fontColor");
                if (!string.IsNullOrWhiteSpace(color))
                {
                    changed.Add("fontColor=" + color);
                    if (!call.Preview)
                        font.Color.RGB = ExcelOleColor.Parse(color);
                }
            }

            double left;
            if (call.TryGetDouble("left", out left))
            {
                changed.Add("left=" + left);
                // The parsed double is cast to float before it is assigned to the shape.
                if (!call.Preview) shape.Left = (float)left;
            }

            double top;
            if (call.TryGetDouble("top", out top))
            {
                changed.Add("top=" + top);
                if (!call.Preview) shape.Top = (float)top;
            }

            double width;
            if (call.TryGetDouble("width", out width))
            {
                changed.Add("width=" + width);
                if (!call.Preview) shape.Width = (float)width;
            }

            double height;
            if (call.TryGetDouble("height", out height))
            {
                changed.Add("height=" + height);
                if (!call.Preview) shape.Height = (float)height;
            }

            string fill = call.GetString("fill");
            if (!string.IsNullOrWhiteSpace(fill))
            {
                changed.Add("fill=" + fill);
                if (!call.Preview)
                {
                    // "none", in any case and with surrounding spaces, switches the fill to the
                    // slide background instead of parsing it as a color.
                    if (fill.Trim().Equals("none", StringComparison.OrdinalIgnoreCase))
                        shape.Fill.Background();
                    else
                    {
                        // Solid sets a solid fill type so that the fore color assigned next
                        // becomes the visible fill.
                        shape.Fill.Solid();
                        shape.Fill.ForeColor.RGB = ExcelOleColor.Parse(fill);
                    }
                }
            }

            string line = call.GetString("line");
            if (!string.IsNullOrWhiteSpace(line))
            {
                changed.Add("line=" + line);
                if (!call.Preview)
                {
                    // "none" hides the outline with tri-state 0. Any other value makes the line
                    // visible (-1) and then sets its color.
                    if (line.Trim().Equals("none", StringComparison.OrdinalIgnoreCase))
                        shape.Line.Visible = 0;
                    else
                    {
                        shape.Line.Visible = -1;
                        shape.Line.ForeColor.RGB = ExcelOleColor.Parse(line);
                    }
                }
            }

            // Entries from the "shape" bag go into the same list, so a call with only that bag
            // still counts as a change.
            changed.AddRange(_applyObjectBag(shape, call, "shape", call.Preview));
            if (call.HasProperty("font"))
            {
                // A shape without a text frame was already refused above, before any write.
                if ((int)shape.HasTextFrame == -1)
                    changed.AddRange(_applyObjectBag(shape.TextFrame.TextRange.Font, call, "font", call.Preview));
                else
                    return OfficeToolExecutionResult.Fail("shape=" + shapeIndex + " has no text frame");
            }
            // The list is empty when no recognised property was given, for example only index and
            // shapeIndex.
            if (changed.Count == 0)
                return OfficeToolExecutionResult.Fail("No format properties provided.");
            if (call.Preview)
                return OfficeToolExecutionResult.Preview("would format " + target + " shape=" + shapeIndex + ": " + string.Join(", ", changed));
            // With left=10 and top=20, the message is "changed=2 ", then the target and shape
            // index, then "left=10,top=20". Preview joins with ", " instead.
            return OfficeToolExecutionResult.Ok("changed=" + changed.Count + " " + target + " shape=" + shapeIndex + " " + string.Join(",", changed));
        }
    }
}
