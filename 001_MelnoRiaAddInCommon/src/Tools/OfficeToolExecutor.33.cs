/*
 * Creates one PowerPoint shape on a slide from a tool call, taking one of three paths: a connector
 * glued between two existing shapes picked by index, a straight line from an absolute start point,
 * or any other shape type placed by the canvas resolver. In preview mode each path returns a
 * description before the slide is touched. Otherwise a shared tail applies text, fill and line,
 * arrowheads, font colour and property bags to the new shape, then reports a shape index.
 */
using System;
using System.Collections.Generic;
using MelnoRia.Core;

#nullable disable
namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _powerpointShapeCreate(OfficeToolCall call, object slide, string where)
        {
            // The trimmed name keeps its original casing for messages and for _autoShapeTypeFor,
            // while the lowercased key drives the branch choice.
            string requestedType = call.RequireString("shapeType").Trim();
            string key = requestedType.ToLowerInvariant();
            string text = call.GetString("text");
            // Width defaults to 200 and height to 100 when absent; for a line they are end-point
            // offsets rather than a size.
            float num = (float)(call.TryGetDouble("width", out var value) ? value : 200.0);
            float num2 = (float)(call.TryGetDouble("height", out var num3) ? num3 : 100.0);
            object obj;
            string text2;
            if (key == "connector")
            {
                int fromShapeIndex = call.RequireInt("fromShapeIndex");
                int toShapeIndex = call.RequireInt("toShapeIndex");
                // A missing connectorType falls back to elbow; the value is trimmed and
                // lowercased, so " Straight " is accepted.
                string a = (call.GetString("connectorType") ?? "elbow").Trim().ToLowerInvariant();
                int num4;
                switch (a)
                {
                    case "elbow":
                        num4 = 2;
                        break;
                    case "straight":
                        num4 = 1;
                        break;
                    default:
                        throw new OfficeToolArgumentException("connectorType must be elbow|straight.");
                }
                int num5 = num4;
                if (call.Preview)
                {
                    List<string> list = new List<string>();
                    // Passing a null shape with preview true only collects arrowhead descriptions
                    // into the list, for the preview message.
                    _applyArrowheads(null, call, list, preview: true);
                    string text3 = ((list.Count == 0) ? "" : (" " + string.Join(" ", list)));
                    return OfficeToolExecutionResult.Preview($"would connect {where} shape {fromShapeIndex} -> {toShapeIndex} ({a}){text3}");
                }
                object obj2 = ((dynamic)slide).Shapes.Item(fromShapeIndex);
                object obj3 = ((dynamic)slide).Shapes.Item(toShapeIndex);
                // The connector is added at fixed coordinates, and then each end is glued to
                // connection site 1 of its source and target shape.
                obj = ((dynamic)slide).Shapes.AddConnector(num5, 0f, 0f, 10f, 10f);
                ((dynamic)obj).ConnectorFormat.BeginConnect(obj2, 1);
                ((dynamic)obj).ConnectorFormat.EndConnect(obj3, 1);
                // A failure while rerouting is ignored, so the connector is kept with the ends set
                // by BeginConnect and EndConnect.
                try
                {
                    ((dynamic)obj).RerouteConnections();
                }
                catch
                {
                }
                text2 = $"connector {fromShapeIndex}->{toShapeIndex} ({a})";
            }
            else if (key == "line")
            {
                // Both left and top must be present, or the line has no start point. For example,
                // left=100, top=50, width=200 and height=0 draw a line from (100,50) to (300,50).
                if (!call.TryGetDouble("left", out var value2) || !call.TryGetDouble("top", out var value3))
                {
                    throw OfficeToolArgumentException.ForRule("PLACE_REQUIRED", "shapeType=line needs absolute left= and top= (start point) plus width=/height= as x/y offsets to the end point.");
                }
                if (call.Preview)
                {
                    List<string> list2 = new List<string>();
                    _applyArrowheads(null, call, list2, preview: true);
                    string text4 = ((list2.Count == 0) ? "" : (" " + string.Join(" ", list2)));
                    return OfficeToolExecutionResult.Preview($"would draw line on {where} from ({value2:0.#},{value3:0.#}) " + $"offset ({num:0.#},{num2:0.#}){text4}");
                }
                obj = ((dynamic)slide).Shapes.AddLine((float)value2, (float)value3, (float)value2 + num, (float)value3 + num2);
                text2 = $"line from ({value2:0.#},{value3:0.#})";
            }
            else
            {
                (float, float, string) tuple = _powerpointResolveCanvasPlace(slide, call);
                float item = tuple.Item1;
                float item2 = tuple.Item2;
                string item3 = tuple.Item3;
                if (call.Preview)
                {
                    return OfficeToolExecutionResult.Preview($"would create {requestedType} on {where} at left={item:0.#} " + $"top={item2:0.#} {num:0.#}x{num2:0.#} place={item3}");
                }
                // Textbox is the only type that calls AddTextbox; every other name is turned into
                // an autoshape type by _autoShapeTypeFor.
                obj = ((key == "textbox") ? ((dynamic)slide).Shapes.AddTextbox(1, item, item2, num, num2) : ((dynamic)slide).Shapes.AddShape(_autoShapeTypeFor(requestedType), item, item2, num, num2));
                text2 = item3;
            }
            // Text is set only when it is not blank, and any COM failure becomes an argument error
            // that names the shape type.
            if (!string.IsNullOrWhiteSpace(text))
            {
                try
                {
                    ((dynamic)obj).TextFrame.TextRange.Text = text;
                }
                catch
                {
                    throw new OfficeToolArgumentException("shapeType=" + requestedType + " cannot carry text.");
                }
            }
            // Descriptions of the applied fill, line and arrowhead settings are collected here and
            // added to the result message.
            List<string> list3 = new List<string>();
            _applyShapeFillLine((dynamic)obj, call.GetString("fill"), call.GetString("line"), list3, preview: false);
            _applyArrowheads((dynamic)obj, call, list3, preview: false);
            string text6 = call.GetString("fontColor");
            if (!string.IsNullOrWhiteSpace(text6))
            {
                try
                {
                    ((dynamic)obj).TextFrame.TextRange.Font.Color.RGB = ExcelOleColor.Parse(text6);
                }
                catch
                {
                    throw new OfficeToolArgumentException("shapeType=" + requestedType + " has no text frame for fontColor.");
                }
            }
            _applyObjectBag(obj, call, "shape", false);
            // The font bag is applied only when the call has a font property.
            if (call.HasProperty("font"))
            {
                _applyObjectBag((object)((dynamic)obj).TextFrame.TextRange.Font, call, "font", false);
            }
            // The shapeIndex reported is the slide's shape count, read after the shape was
            // created.
            int item4 = (int)((dynamic)slide).Shapes.Count;
            string text7 = ((list3.Count == 0) ? "" : (" " + string.Join(" ", list3)));
            return OfficeToolExecutionResult.Ok($"shapeCreated {where} shapeIndex={item4} type={requestedType} place={text2}{text7}");
        }
    }
}
