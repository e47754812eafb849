/*
 * Handles a PowerPoint image tool call on the slide picked by the required index, with three
 * actions: listing picture shapes, deleting a shape by its index, or inserting a picture from a
 * file. For an insert, the file path comes from OfficeFileExport.ResolveInbound, and the position
 * and place label come from _powerpointResolveCanvasPlace. Width and height are optional. A
 * preview call only describes the change. A file under a "melnoria-export-" folder is removed
 * after a preview or after the insert attempt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _powerpointImage(OfficeToolCall call, dynamic app, dynamic pres)
        {
            call.RequireAction("list", "create", "delete");
            call.ValidateProperties("index", "shapeIndex", "path", "name", "fileId", "position", "placeholder", "left", "top", "width", "height");
            int index = call.RequireInt("index");
            dynamic slide = pres.Slides[index];
            if (call.Action == "list")
            {
                List<string> rows = new List<string>();
                // Counts every shape, not only matches, so the reported number is the 1-based
                // Shapes index that delete takes. If only the third shape matches, the row says
                // shape=3.
                int shapeIndex = 0;
                foreach (dynamic shape in slide.Shapes)
                {
                    shapeIndex++;
                    string shapeType = "";
                    // If reading Type throws, the values stay empty and false, and the shape is
                    // skipped.
                    try { shapeType = Convert.ToString(shape.Type) ?? ""; } catch { }
                    bool isPicture = false;
                    try { isPicture = (int)shape.Type == 13; } catch { }
                    if (isPicture)
                    {
                        string name = "";
                        try { name = Convert.ToString(shape.Name) ?? ""; } catch { }
                        rows.Add(string.Format("shape={0} name={1} type={2}", shapeIndex, name, shapeType));
                        // Stops at MaxResults matches, so the header's count is the rows kept, not
                        // every picture on the slide.
                        if (rows.Count >= call.MaxResults) break;
                    }
                }
                return OfficeToolExecutionResult.Ok(string.Format("slide={0} pictures={1}\n", index, rows.Count) + string.Join("\n", rows));
            }
            if (call.Action == "delete")
            {
                int shapeIndex = call.RequireInt("shapeIndex");
                // Preview returns before the shape is touched, and shapeIndex is not checked here.
                if (call.Preview) return OfficeToolExecutionResult.Preview(string.Format("would delete slide={0} shape={1}", index, shapeIndex));
                slide.Shapes[shapeIndex].Delete();
                return OfficeToolExecutionResult.Ok(string.Format("imageDeleted slide={0} shape={1}", index, shapeIndex));
            }
            string path = OfficeFileExport.ResolveInbound(call);
            string sourceDir = Path.GetDirectoryName(path);
            // Only files under a "melnoria-export-" folder are deleted; a caller's own file is
            // left untouched.
            bool ownTemp = sourceDir != null
                && sourceDir.IndexOf("melnoria-export-", StringComparison.OrdinalIgnoreCase) >= 0;
            string tempPathToDelete = ownTemp ? path : null;
            var canvasPlace = _powerpointResolveCanvasPlace((object)slide, call);
            float left = canvasPlace.Item1;
            float top = canvasPlace.Item2;
            string placeLabel = canvasPlace.Item3;
            // -1 stays when the property is absent and is passed to AddPicture as is.
            float width = -1;
            float height = -1;
            double d;
            if (call.TryGetDouble("width", out d)) width = (float)d;
            if (call.TryGetDouble("height", out d)) height = (float)d;
            if (call.Preview)
            {
                if (tempPathToDelete != null)
                {
                    // A preview never inserts, so the exported file is removed here instead of in
                    // the finally block.
                    try { File.Delete(tempPathToDelete); } catch { }
                }
                return OfficeToolExecutionResult.Preview(string.Format("would insert image on slide={0} at left={1:0.#} top={2:0.#} place={3}", index, left, top, placeLabel));
            }
            try
            {
                // The two flags ask PowerPoint to embed the picture rather than link to the file,
                // so the slide does not need the file once this returns.
                dynamic shape = slide.Shapes.AddPicture(path, false, true, left, top, width, height);
                return OfficeToolExecutionResult.Ok(string.Format("imageCreated slide={0} shape={1} place={2}", index, Convert.ToString(shape.Name), placeLabel));
            }
            finally
            {
                // Runs whether AddPicture succeeds or throws. A failed delete is swallowed so it
                // cannot replace the result or the original exception.
                if (tempPathToDelete != null)
                {
                    try { File.Delete(tempPathToDelete); } catch { }
                }
            }
        }
    }
}
