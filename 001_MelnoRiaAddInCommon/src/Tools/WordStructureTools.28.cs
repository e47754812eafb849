/*
 * Implements a watermark tool for a Word document through late-bound COM calls, and branches on
 * the call's action. "get" lists watermark shapes in the headers yielded by _watermarkHeaders.
 * "delete" removes them through _deleteWatermarks. "apply" clears existing watermarks, then adds
 * one text-effect or picture shape per header. Preview calls report the planned change without
 * touching the document. An inbound image file is deleted after apply only when it sits in a
 * temporary export directory.
 */
using System;
using System.Collections.Generic;
namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        private static OfficeToolExecutionResult _watermark(OfficeToolCall call, dynamic doc)
        {
            // Unknown actions and properties are rejected here, before any document access.
            call.RequireAction("get", "apply", "delete");
            call.ValidateProperties("text", "color", "fontName", "diagonal", "fileId", "path");

            if (call.Action == "get")
            {
                var lines = new List<string>();
                int total = 0;
                // Every matching shape is counted, but only the first MaxResults produce lines;
                // with MaxResults=2 and five shapes the result is watermarks=5 followed by two
                // lines.
                foreach (dynamic entry in _watermarkHeaders(doc))
                    foreach (dynamic shape in entry.Header.Shapes)
                        if (_isWatermarkShape(shape))
                            if (total++ < call.MaxResults)
                            {
                                string text;
                                // A shape whose TextEffect cannot be read, or reads as null, is
                                // reported as a picture.
                                try { text = Convert.ToString(shape.TextEffect.Text) ?? "(image)"; }
                                catch { text = "(image)"; }
                                lines.Add(string.Format("section={0} kind={1} ", entry.Section, _watermarkKindName(entry.Kind)) +
                                      string.Format("name={0} text={1}", Convert.ToString(shape.Name), _shorten(text)));
                            }
                return OfficeToolExecutionResult.Ok(
                    string.Format("watermarks={0}\n", total) + string.Join("\n", lines));
            }
            else if (call.Action == "delete")
            {
                if (call.Preview)
                {
                    int found = 0;
                    // Uses the same headers and the same shape test as the real delete, but only
                    // counts.
                    foreach (dynamic wl in _watermarkHeaders(doc))
                        foreach (dynamic wm in wl.Header.Shapes)
                            if (_isWatermarkShape(wm)) found++;
                    return OfficeToolExecutionResult.Preview(
                        string.Format("would delete {0} watermark shapes", found));
                }
                int count = _deleteWatermarks(doc);
                return OfficeToolExecutionResult.Ok(string.Format("watermarksDeleted={0}", count));
            }

            string text2 = call.GetString("text");
            bool image = OfficeFileExport.HasInbound(call);
            // Exactly one source is allowed: either text or an inbound file, not both and not
            // neither.
            if ((string.IsNullOrWhiteSpace(text2)) && !image)
                throw new OfficeToolArgumentException("action=apply needs text= or fileId=.");
            if ((!string.IsNullOrWhiteSpace(text2)) && image)
                throw new OfficeToolArgumentException("text= and fileId= are mutually exclusive — one watermark, one kind.");
            bool diagonal = true;
            bool diagonalValue;
            // The shape is diagonal unless TryGetBool yields a value for diagonal.
            if (call.TryGetBool("diagonal", out diagonalValue)) diagonal = diagonalValue;
            string font = call.GetString("fontName");
            // A blank or whitespace font name falls back to Calibri.
            string fontName = font != null && font.Trim().Length > 0 ? font.Trim() : "Calibri";
            string colorText = call.GetString("color");
            // A blank color falls back to #C0C0C0 before it is parsed into the integer that
            // Shape.Fill expects.
            int rgb = ExcelOleColor.Parse(colorText != null && colorText.Trim().Length > 0 ? colorText : "#C0C0C0");
            // Preview comes after validation, so a preview call still reports argument errors.
            if (call.Preview)
            {
                string kind = !string.IsNullOrWhiteSpace(text2)
                    ? string.Format("text='{0}' diagonal={1}", _shorten(text2), diagonal)
                    : "image (washed out)";
                return OfficeToolExecutionResult.Preview(
                    "would replace watermarks in every section header with " + kind);
            }
            string path = image ? OfficeFileExport.ResolveInbound(call) : "";
            string temp = null;
            var dir = image ? System.IO.Path.GetDirectoryName(path) : null;
            // Only files inside a "melnoria-export-" directory are treated as temporary
            // uploads and deleted afterwards, so a user-supplied path is never removed.
            if (image && dir != null && dir.IndexOf("melnoria-export-", StringComparison.OrdinalIgnoreCase) >= 0)
                temp = path;
            try
            {
                // Old watermarks are removed first, so repeated applies replace rather than stack.
                _deleteWatermarks(doc);
                int applied = 0;
                foreach (dynamic wl in _watermarkHeaders(doc))
                {
                    dynamic header = wl.Header;
                    dynamic section = doc.Sections.Item(wl.Section);
                    // The size is taken per section, so sections with different page widths get
                    // proportionate watermarks.
                    float pt = (float)section.PageSetup.PageWidth;
                    dynamic shape;
                    if (!string.IsNullOrWhiteSpace(text2))
                    {
                        // The text effect is created at 1 pt and at the origin; it is sized and
                        // positioned below.
                        shape = header.Shapes.AddTextEffect(0, text2, fontName, 1f, 0, 0, 0f, 0f);
                        shape.TextEffect.NormalizedHeight = 0;
                        shape.Line.Visible = 0;
                        // In these Office properties -1 means true and 0 means false.
                        shape.Fill.Visible = -1;
                        shape.Fill.Solid();
                        shape.Fill.ForeColor.RGB = rgb;
                        shape.Fill.Transparency = 0.5f;
                        shape.Rotation = diagonal ? 315f : 0f;
                        shape.LockAspectRatio = 0;
                        // For a 612 pt page, diagonal text gets 367.2 × 183.6 pt, and horizontal
                        // text gets 428.4 × 94.248 pt.
                        float width = pt * (diagonal ? 0.6f : 0.7f);
                        shape.Width = width;
                        shape.Height = width * (diagonal ? 0.5f : 0.22f);
                    }
                    else
                    {
                        shape = header.Shapes.AddPicture(path, false, true, 0f, 0f);
                        // Locking the aspect ratio makes the width assignment scale the height
                        // proportionally.
                        shape.LockAspectRatio = -1;
                        shape.Width = pt * 0.7f;
                        // A failure to recolor is ignored, and the picture keeps its original
                        // colors.
                        try { shape.PictureFormat.ColorType = 4; }
                        catch { }
                    }
                    // The name combines WatermarkNamePrefix with the section number and the header
                    // kind.
                    shape.Name = string.Format("{0} s{1}k{2}", WatermarkNamePrefix, wl.Section, wl.Kind);
                    shape.WrapFormat.AllowOverlap = -1;
                    shape.WrapFormat.Type = 3;
                    shape.RelativeHorizontalPosition = 1;
                    shape.RelativeVerticalPosition = 1;
                    // Both offsets use the WdShapeCenter constant against the positions set just
                    // above.
                    shape.Left = WdShapeCenter;
                    shape.Top = WdShapeCenter;
                    shape.ZOrder(5);
                    applied++;
                }
                string kind2 = !string.IsNullOrWhiteSpace(text2) ? "text=" + _shorten(text2) : "image";
                return OfficeToolExecutionResult.Ok(
                    string.Format("watermarkApplied headers={0} {1}", applied, kind2));
            }
            finally
            {
                // Runs even when a COM call throws; a failed delete is swallowed so it cannot
                // replace the result or exception.
                if (temp != null)
                    try { System.IO.File.Delete(temp); }
                    catch { }
            }
        }
    }
}
