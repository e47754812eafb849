/*
 * Runs one PowerPoint shape tool call, choosing by action between list, get, create, update and
 * delete on the slide or surface resolved from the call. List and get read shape geometry through
 * late-bound COM, and create is handed to a separate helper. Delete and update check call.Preview
 * and describe the change instead of making it. Update gathers a "name=value" entry for each
 * requested change, and that list both forms the reply and shows whether any update property was
 * given at all.
 */
using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _powerpointShape(OfficeToolCall call, dynamic app, dynamic pres)
        {
            // Any other action is rejected here, before a slide is resolved or a shape is touched.
            call.RequireAction("list", "get", "create", "update", "delete");
            call.ValidateProperties("index", "shapeIndex", "shapeType", "text",
                "fromShapeIndex", "toShapeIndex", "connectorType",
                "position", "placeholder", "left", "top", "width", "height",
                "fill", "line", "fontColor", "zOrder", "endArrow", "beginArrow",
                "design", "layout", "shape", "font");
            // The out value where is a label for the resolved surface, and it begins every reply
            // message.
            dynamic slide = _powerpointShapeSurface(call, pres, out string where);

            if (call.Action == "list")
            {
                List<string> shapeLines = new List<string>();
                int count = (int)slide.Shapes.Count;
                // The Shapes collection is 1-based. The loop stops at MaxResults, but the header
                // still reports the full count: with 12 shapes and MaxResults 5, the reply says
                // shapes=12 and lists shapes 1 to 5.
                for (int i = 1; i <= count && shapeLines.Count < call.MaxResults; i++)
                {
                    dynamic sh = slide.Shapes.Item(i);
                    shapeLines.Add(string.Format("shape={0} type={1} text={2} " +
                        "left={3:0} top={4:0} w={5:0} h={6:0}",
                        i, _shapeTypeLabel(sh), _shorten(_drawingShapeText(sh), 60),
                        (double)Convert.ToDouble(sh.Left), (double)Convert.ToDouble(sh.Top),
                        (double)Convert.ToDouble(sh.Width), (double)Convert.ToDouble(sh.Height)));
                }
                return OfficeToolExecutionResult.Ok(where + " shapes=" + count + "\n" + string.Join("\n", shapeLines));
            }

            if (call.Action == "create")
            {
                return _powerpointShapeCreate(call, slide, where);
            }

            // Get, update and delete all need shapeIndex, which goes straight to the 1-based
            // Shapes.Item.
            int index = call.RequireInt("shapeIndex");
            dynamic shape = slide.Shapes.Item(index);

            if (call.Action == "get")
            {
                string rotation = "";
                // Rotation is optional in the reply, so if it cannot be read it is left out rather
                // than failing the get.
                try { rotation = string.Format(" rotation={0:0.#}", (double)Convert.ToDouble(shape.Rotation)); }
                catch { }
                return OfficeToolExecutionResult.Ok(string.Format("{0} shape={1} type={2}\n" +
                    "text={3}\nleft={4:0.#} top={5:0.#} w={6:0.#} h={7:0.#}{8}",
                    where, index, _shapeTypeLabel(shape), _drawingShapeText(shape),
                    (double)Convert.ToDouble(shape.Left), (double)Convert.ToDouble(shape.Top),
                    (double)Convert.ToDouble(shape.Width), (double)Convert.ToDouble(shape.Height), rotation));
            }

            if (call.Action == "delete")
            {
                // A preview returns here, so the shape is only deleted on a real run.
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview(string.Format(
                        "would delete {0} shape={1} ({2})", where, index, _shapeTypeLabel(shape)));
                shape.Delete();
                return OfficeToolExecutionResult.Ok(string.Format("shapeDeleted {0} shape={1}", where, index));
            }

            // The count of entries in changed decides later whether the update asked for anything.
            List<string> changed = new List<string>();
            if (call.HasProperty("text"))
            {
                string text = call.GetString("text") ?? "";
                changed.Add("text=" + _shorten(text, 40));
                if (!call.Preview)
                {
                    // HasTextFrame is read as an Office tri-state, where -1 means true. This check
                    // runs only when applying changes, and returning here keeps any assignments
                    // already made to the shape.
                    if ((int)shape.HasTextFrame != -1)
                        return OfficeToolExecutionResult.Fail(string.Format("shape={0} has no text frame", index));
                    shape.TextFrame.TextRange.Text = text;
                }
            }
            double d;
            if (call.TryGetDouble("left", out d))
            {
                changed.Add(string.Format("left={0}", d));
                // Each geometry value is cast to float before it is assigned to the COM property.
                if (!call.Preview) shape.Left = (float)d;
            }
            if (call.TryGetDouble("top", out d))
            {
                changed.Add(string.Format("top={0}", d));
                if (!call.Preview) shape.Top = (float)d;
            }
            if (call.TryGetDouble("width", out d))
            {
                changed.Add(string.Format("width={0}", d));
                if (!call.Preview) shape.Width = (float)d;
            }
            if (call.TryGetDouble("height", out d))
            {
                changed.Add(string.Format("height={0}", d));
                if (!call.Preview) shape.Height = (float)d;
            }
            // The helper gets the raw fill and line strings, which may be null, and adds its own
            // entries to changed.
            _applyShapeFillLine(shape, call.GetString("fill"), call.GetString("line"), changed, call.Preview);
            string fontColor = call.GetString("fontColor");
            if (!string.IsNullOrWhiteSpace(fontColor))
            {
                changed.Add("fontColor=" + fontColor);
                if (!call.Preview)
                {
                    if ((int)shape.HasTextFrame != -1)
                        return OfficeToolExecutionResult.Fail(string.Format("shape={0} has no text frame", index));
                    shape.TextFrame.TextRange.Font.Color.RGB = ExcelOleColor.Parse(fontColor);
                }
            }
            string zOrder = call.GetString("zOrder");
            if (!string.IsNullOrWhiteSpace(zOrder))
            {
                // The z-order command is worked out even in preview, before the change is
                // recorded.
                int command = _zOrderCommand(zOrder);
                changed.Add("zOrder=" + zOrder);
                if (!call.Preview) shape.ZOrder(command);
            }
            _applyArrowheads(shape, call, changed, call.Preview);
            changed.AddRange(_applyObjectBag(shape, call, "shape", call.Preview));
            // Unlike text and fontColor, the font bag checks for a text frame in preview mode as
            // well.
            if (call.HasProperty("font"))
            {
                if ((int)shape.HasTextFrame != -1)
                    return OfficeToolExecutionResult.Fail(string.Format("shape={0} has no text frame", index));
                changed.AddRange(_applyObjectBag(shape.TextFrame.TextRange.Font, call, "font", call.Preview));
            }
            // An update that asks for nothing throws an argument exception instead of returning a
            // Fail result, and the message lists the properties that are accepted.
            if (changed.Count == 0)
                throw new OfficeToolArgumentException("action=update needs text, left/top/width/height, fill, line, fontColor, zOrder, endArrow, beginArrow, or an object bag: shape={\"rotation\": 315} for any Shape property, font={\"size\": 72} for any TextRange.Font property. shapeType is for action=create only.");
            if (call.Preview)
                return OfficeToolExecutionResult.Preview(string.Format(
                    "would update {0} shape={1}: {2}", where, index, string.Join(", ", changed)));
            // The applied reply joins entries with "," and no space, while the preview reply uses
            // ", ".
            return OfficeToolExecutionResult.Ok(string.Format("shapeUpdated {0} shape={1} {2}", where, index, string.Join(",", changed)));
        }
    }
}
