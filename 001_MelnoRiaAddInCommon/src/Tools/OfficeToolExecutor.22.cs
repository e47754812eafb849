/*
 * Runs a PowerPoint content tool call against the slide picked by "index", using PowerPoint's
 * 1-based Slides.Item. "get" lists the text of shapes, "group" and "ungroup" change shape
 * grouping, and everything else falls through to "update", which replaces one shape's text.
 * Preview calls return a description instead of changing the slide.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using System.Windows.Forms;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>Generic COM executor for Word / Excel / PowerPoint AI tools.</summary>
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _powerpointContent(OfficeToolCall call, object app, object pres)
        {
            call.RequireAction("get", "update", "group", "ungroup");
            call.ValidateProperties("index", "shapeIndex", "text", "shapeIndices");
            int index = call.RequireInt("index");
            dynamic slide = ((dynamic)pres).Slides.Item(index);

            if (call.Action == "get")
            {
                List<string> items = new List<string>();
                // Counts every shape, including those without text, so reported shape numbers
                // match Shapes.Item positions.
                int n = 0;
                foreach (dynamic shape in (IEnumerable)slide.Shapes)
                {
                    n++;
                    // HasTextFrame is an Office tri-state where -1 means true.
                    if ((int)shape.HasTextFrame == -1)
                    {
                        // The null fallback keeps _shorten and the output from receiving null.
                        string txt = (string)Convert.ToString(shape.TextFrame.TextRange.Text) ?? "";
                        items.Add(string.Format("shape={0} text={1}", n, _shorten(txt, StyleScanParagraphs)));
                    }
                }
                // The count is of text-bearing shapes only: if shape 2 of 3 is a picture, the
                // result is shapes=2 with entries shape=1 and shape=3.
                return OfficeToolExecutionResult.Ok(string.Format("slide={0} shapes={1}\n", index, items.Count) + string.Join("\n", items));
            }

            if (call.Action == "group")
            {
                List<int> ids = call.GetIntList("shapeIndices");
                // Checked before the preview return, so previews also reject fewer than two
                // shapes.
                if (ids.Count < 2) throw new OfficeToolArgumentException("group needs at least 2 shapeIndices.");
                if (call.Preview) return OfficeToolExecutionResult.Preview(string.Format("would group shapes [{0}] on slide={1}", string.Join(",", ids), index));
                // Range takes the positions as an array and selects them all at once for grouping.
                dynamic selection = slide.Shapes.Range(ids.ToArray());
                dynamic grp = selection.Group();
                // The new group is reported by its Name, not by a shape position.
                return OfficeToolExecutionResult.Ok(string.Format("shapesGrouped slide={0} name={1}", index, Convert.ToString(grp.Name)));
            }

            if (call.Action == "ungroup")
            {
                int shapeIndex = call.RequireInt("shapeIndex");
                if (call.Preview) return OfficeToolExecutionResult.Preview(string.Format("would ungroup shape={0} on slide={1}", shapeIndex, index));
                dynamic shape = slide.Shapes.Item(shapeIndex);
                shape.Ungroup();
                return OfficeToolExecutionResult.Ok(string.Format("shapeUngrouped slide={0} shape={1}", index, shapeIndex));
            }

            {
            int shapeIndex = call.RequireInt("shapeIndex");
            string text = call.RequireString("text");
            dynamic shape = slide.Shapes.Item(shapeIndex);
            // Checked before the preview return, so a preview also fails for a shape without a
            // text frame.
            if ((int)shape.HasTextFrame != -1) return OfficeToolExecutionResult.Fail(string.Format("shape={0} has no text frame", shapeIndex));
            if (call.Preview)
            {
                string before = (string)Convert.ToString(shape.TextFrame.TextRange.Text) ?? "";
                return OfficeToolExecutionResult.Preview(string.Format("would update slide={0} shape={1}\n- before: {2}\n+ after:  {3}",
                    index, shapeIndex, _shorten(before, TextPreviewChars), _shorten(text, TextPreviewChars)));
            }
            shape.TextFrame.TextRange.Text = text;
            // Runs after the new text is assigned and is given the same text range.
            _powerpointFlushBodyListStyle(shape.TextFrame.TextRange);
            // chars is the string's .NET Length, counted in UTF-16 code units.
            return OfficeToolExecutionResult.Ok(string.Format("changed=1 slide={0} shape={1} chars={2}", index, shapeIndex, text.Length));
            }
        }
    }
}
