/*
 * Runs one tool call against a Word document's floating shapes: listing, reading, creating,
 * updating or deleting them. The action and allowed properties are checked first, then the shape
 * count and an anchor getter are passed with the document's revision map to build the list of live
 * shape indexes used by both listing and lookup. Create adds a text box without a lookup. Get,
 * update and delete resolve a target from the "find" string against the live list and reject it if
 * its anchor is a tracked deletion. In preview mode, each changing action returns a description
 * and leaves the document alone.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        private static OfficeToolExecutionResult _shape(OfficeToolCall call, dynamic doc, dynamic selection)
        {
            call.RequireAction("list", "get", "create", "update", "delete");
            call.ValidateProperties("find", "text", "altText", "left", "top", "width", "height");
            WordRevisionMap revisions = WordRevisionMap.Read(doc);
            int gap = Convert.ToInt32(doc.Shapes.Count);
            Func<int, dynamic> get = delegate(int i) { return doc.Shapes.Item(i).Anchor; };
            List<int> live = WordTargets.LiveIndexes(gap, get, revisions);
            if (call.Action == "list")
            {
                // Raw count minus live count gives the shapes hidden by tracked deletions, e.g. 5
                // shapes with 2 live reports 3.
                int deleted = (int)doc.Shapes.Count - live.Count;
                List<string> lines = new List<string> { string.Format("shapes={0}", live.Count) };
                if (deleted > 0) lines.Add(string.Format("revisionDeletedShapes={0} ", deleted) + "(Track Changes deletion — hidden in Final view, not live.)");
                // The limit counts the header lines too, so with MaxResults 10 and only the
                // header, 10 shapes are listed; with the deleted-shapes line as well, only 9 are.
                for (int li = 0; li < live.Count && lines.Count <= call.MaxResults; li++)
                {
                    int shape = live[li];
                    dynamic s = doc.Shapes.Item(shape);
                    string text = _floatingShapeText(s);
                    string alt = _floatingShapeAlt(s);
                    // The label falls back from text to alt text to "shape-N", where N is the
                    // 1-based position in the live list, not the document index.
                    string name = text.Length > 0 ? text : (alt.Length > 0 ? alt : string.Format("shape-{0}", li + 1));
                    lines.Add(WordTargets.FindLine(name, string.Format("#{0} text={1} alt={2} ", li + 1, _shorten(text), _shorten(alt)) + string.Format("w={0:0} h={1:0}", Convert.ToDouble(s.Width), Convert.ToDouble(s.Height))));
                }
                return OfficeToolExecutionResult.Ok(string.Join("\n", lines));
            }
            if (call.Action == "create")
            {
                string create = call.RequireString("text");
                double leftValue, topValue, widthValue, heightValue;
                // Omitted geometry defaults to a 200x100 box placed at 72,72.
                float left = (float)(call.TryGetDouble("left", out leftValue) ? leftValue : 72);
                float top = (float)(call.TryGetDouble("top", out topValue) ? topValue : 72);
                float width = (float)(call.TryGetDouble("width", out widthValue) ? widthValue : 200);
                float height = (float)(call.TryGetDouble("height", out heightValue) ? heightValue : 100);
                if (call.Preview) return OfficeToolExecutionResult.Preview(string.Format("would create text box '{0}' at ({1},{2}) {3}x{4}", _shorten(create), left, top, width, height));
                dynamic shape = doc.Shapes.AddTextbox(1, left, top, width, height);
                shape.TextFrame.TextRange.Text = create;
                string altText = call.GetString("altText");
                // A failure to set alt text is swallowed so the already created text box is still
                // reported.
                if (!string.IsNullOrWhiteSpace(altText)) { try { shape.AlternativeText = altText; } catch { } }
                // The reported index is the new total shape count, not a looked-up position.
                return OfficeToolExecutionResult.Ok(string.Format("shapeCreated name={0} index={1}", Convert.ToString(shape.Name), (int)doc.Shapes.Count));
            }
            string find = call.RequireString("find");
            // realShape is a document index, which can differ from the "#N" list position when
            // deleted shapes come earlier.
            int realShape = _findFloatingShape(doc, live, find);
            dynamic target = doc.Shapes.Item(realShape);
            WordRevisionMap.RejectIfDeleted(target.Anchor);
            if (call.Action == "get")
            {
                string text = _floatingShapeText(target), alt = _floatingShapeAlt(target);
                return OfficeToolExecutionResult.Ok(string.Format("#{0} text={1}\nalt={2}\n", realShape, text, alt) + string.Format("left={0:0} top={1:0} ", Convert.ToDouble(target.Left), Convert.ToDouble(target.Top)) + string.Format("w={0:0} h={1:0}", Convert.ToDouble(target.Width), Convert.ToDouble(target.Height)));
            }
            if (call.Action == "delete")
            {
                if (call.Preview) return OfficeToolExecutionResult.Preview(string.Format("would delete floating shape #{0}", realShape));
                _deleteObject(target, target.Anchor);
                return OfficeToolExecutionResult.Ok(string.Format("shapeDeleted #{0}", realShape));
            }
            // Preview returns before any setter runs, so no partial update happens.
            if (call.Preview) return OfficeToolExecutionResult.Preview(string.Format("would update floating shape #{0}", realShape));
            string text2 = call.GetString("text");
            // Shapes without a text frame turn into an argument error, while alt text failures
            // below are ignored.
            if (!string.IsNullOrWhiteSpace(text2)) { try { target.TextFrame.TextRange.Text = text2; } catch { throw new OfficeToolArgumentException(string.Format("Shape #{0} has no TextFrame.", realShape)); } }
            string altText2 = call.GetString("altText");
            if (!string.IsNullOrWhiteSpace(altText2)) { try { target.AlternativeText = altText2; } catch { } }
            double l, t, w, h;
            // Only supplied geometry values change; the others keep their current values.
            if (call.TryGetDouble("left", out l)) target.Left = (float)l;
            if (call.TryGetDouble("top", out t)) target.Top = (float)t;
            if (call.TryGetDouble("width", out w)) target.Width = (float)w;
            if (call.TryGetDouble("height", out h)) target.Height = (float)h;
            return OfficeToolExecutionResult.Ok(string.Format("shapeUpdated #{0}", realShape));
        }
    }
}
