/*
 * Handles the "excel.shape" tool call on one worksheet. It first checks the action and the allowed
 * property names, then resolves the named sheet, or the active one when no sheet is given. "list"
 * walks the shapes in collection order, and "create" is passed on to _excelShapeCreate. The
 * remaining actions find one shape by its 1-based shapeIndex. For "update", each requested change
 * is added to a text list and, unless the call is a preview, applied to the shape right away, so a
 * preview and a real run report the same change list.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        // ------------------------------------------------------------------
        // Excel shapes ("excel.shape": list/get/create/update/delete) on
        // sheets by positional shapeIndex (1-based).
        // ------------------------------------------------------------------
        private static OfficeToolExecutionResult _excelShape(OfficeToolCall call, dynamic app, dynamic wb)
        {
            call.RequireAction("list", "get", "create", "update", "delete");
            call.ValidateProperties("sheet", "shapeIndex", "shapeType", "text", "address", "left", "top", "width", "height", "fill", "line", "fontColor", "zOrder");
            dynamic sheet = _excelSheetOrActive(call, app, wb);
            // Falls back to an empty name when the sheet name converts to null, so the output
            // strings never contain a null.
            string sheetName = Convert.ToString(sheet.Name) ?? "";

            if (call.Action == "list")
            {
                var rows = new List<string>();
                // The total is read once before the loop, so the header always reports every shape
                // even when MaxResults cuts the rows short. For example, 12 shapes with MaxResults
                // 5 gives "shapes=12" followed by 5 rows.
                int total = (int)sheet.Shapes.Count;
                for (int i = 1; i <= total && rows.Count < call.MaxResults; i++)
                {
                    dynamic shape = sheet.Shapes[i];
                    var parts = new List<string>();
                    parts.Add(string.Format("shape={0} type={1} name={2} ", i, _shapeTypeLabel(shape), Convert.ToString(shape.Name)));
                    parts.Add(string.Format("text={0} ", _shorten(_excelShapeText(shape), 60)));
                    // The "0" format rounds position and size to whole numbers in the list. The
                    // "get" branch uses "0.#" and keeps one decimal.
                    parts.Add(string.Format("left={0:0} top={1:0} ", Convert.ToDouble(shape.Left), Convert.ToDouble(shape.Top)));
                    parts.Add(string.Format("w={0:0} h={1:0}", Convert.ToDouble(shape.Width), Convert.ToDouble(shape.Height)));
                    rows.Add(string.Concat(parts));
                }
                return OfficeToolExecutionResult.Ok("sheet=" + sheetName + " shapes=" + total + "\n" + string.Join("\n", rows));
            }

            if (call.Action == "create")
            {
                return _excelShapeCreate(call, app, wb, sheet, sheetName);
            }

            // Only get, delete and update reach this point, because list and create have already
            // returned. All three therefore require a shapeIndex.
            int shapeIndex = call.RequireInt("shapeIndex");
            // The index goes straight to the sheet's Shapes collection, so it refers to the
            // shape's position at the time of the call.
            dynamic target = sheet.Shapes[shapeIndex];

            if (call.Action == "get")
            {
                return OfficeToolExecutionResult.Ok(string.Concat(new string[] {
                    string.Format("sheet={0} shape={1} type={2} ", sheetName, shapeIndex, _shapeTypeLabel(target)),
                    string.Format("name={0}\n", Convert.ToString(target.Name)),
                    string.Format("text={0}\n", _excelShapeText(target)),
                    string.Format("left={0:0.#} top={1:0.#} ", Convert.ToDouble(target.Left), Convert.ToDouble(target.Top)),
                    string.Format("w={0:0.#} h={1:0.#}", Convert.ToDouble(target.Width), Convert.ToDouble(target.Height))
                }));
            }

            if (call.Action == "delete")
            {
                if (call.Preview) return OfficeToolExecutionResult.Preview(string.Format("would delete sheet={0} shape={1} ({2})", sheetName, shapeIndex, _shapeTypeLabel(target)));
                target.Delete();
                return OfficeToolExecutionResult.Ok(string.Format("shapeDeleted sheet={0} shape={1}", sheetName, shapeIndex));
            }

            // Past this point the action can only be "update", because RequireAction allows just
            // five actions and the other four have already returned.
            var changes = new List<string>();

            if (call.HasProperty("text"))
            {
                // A missing or null text value is written as an empty string, which clears the
                // shape's text.
                string txt = call.GetString("text") ?? "";
                changes.Add("text=" + _shorten(txt, 40));
                if (!call.Preview)
                {
                    try
                    {
                        // Shapes without a text frame throw here. The bare catch turns that into a
                        // Fail result instead of an exception.
                        target.TextFrame2.TextRange.Text = txt;
                    }
                    catch
                    {
                        return OfficeToolExecutionResult.Fail(string.Format("shape={0} has no text frame", shapeIndex));
                    }
                }
            }

            double left;
            if (call.TryGetDouble("left", out left))
            {
                changes.Add(string.Format("left={0}", left));
                // The value is cast to float before it is assigned to the shape.
                if (!call.Preview) target.Left = (float)left;
            }

            double top;
            if (call.TryGetDouble("top", out top))
            {
                changes.Add(string.Format("top={0}", top));
                if (!call.Preview) target.Top = (float)top;
            }

            double width;
            if (call.TryGetDouble("width", out width))
            {
                changes.Add(string.Format("width={0}", width));
                if (!call.Preview) target.Width = (float)width;
            }

            double height;
            if (call.TryGetDouble("height", out height))
            {
                changes.Add(string.Format("height={0}", height));
                if (!call.Preview) target.Height = (float)height;
            }

            // A shared helper handles fill and line. It appends its own entries to changes and
            // follows the same Preview flag.
            _applyShapeFillLine(target, call.GetString("fill"), call.GetString("line"), changes, call.Preview);

            string font = call.GetString("fontColor");
            if (!string.IsNullOrWhiteSpace(font))
            {
                changes.Add("fontColor=" + font);
                if (!call.Preview)
                {
                    try
                    {
                        // The first catch rethrows argument errors, such as a color string that
                        // cannot be parsed. Those errors are reported as bad input rather than as
                        // a missing text frame.
                        target.TextFrame2.TextRange.Font.Fill.ForeColor.RGB = ExcelOleColor.Parse(font);
                    }
                    catch (OfficeToolArgumentException) { throw; }
                    catch
                    {
                        return OfficeToolExecutionResult.Fail(string.Format("shape={0} has no text frame", shapeIndex));
                    }
                }
            }

            string zOrder = call.GetString("zOrder");
            if (!string.IsNullOrWhiteSpace(zOrder))
            {
                // The z-order name is converted before the preview check, so it is resolved in
                // both preview and real runs.
                int zCmd = _zOrderCommand(zOrder);
                changes.Add("zOrder=" + zOrder);
                if (!call.Preview) target.ZOrder(zCmd);
            }

            // Rejects an update in which none of the recognized properties was supplied.
            if (changes.Count == 0)
            {
                throw new OfficeToolArgumentException("action=update needs text, left/top/width/height, fill, line, fontColor or zOrder.");
            }

            if (call.Preview)
            {
                return OfficeToolExecutionResult.Preview(string.Format("would update sheet={0} shape={1}: {2}", sheetName, shapeIndex, string.Join(", ", changes)));
            }
            // The real-run message joins changes with "," and no space, while the preview message
            // uses ", ".
            return OfficeToolExecutionResult.Ok(string.Format("shapeUpdated sheet={0} shape={1} {2}", sheetName, shapeIndex, string.Join(",", changes)));
        }
    }
}
