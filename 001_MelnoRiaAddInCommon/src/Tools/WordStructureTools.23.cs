/*
 * Carries out the image action on a Word document's inline shapes. It checks the action and
 * properties, separates live shapes from ones deleted under Track Changes, and then lists, reads,
 * inserts, exports, deletes or edits them. Every branch except create picks shapes from the
 * live-index list, so shapes hidden by a tracked deletion are only counted and never chosen.
 * Create resolves an inbound file, inserts it at each target range and removes its own temporary
 * file afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace MelnoRia.AddIn.Common.Tools;

internal static partial class WordStructureTools
{
    // ---- image -----------------------------------------------------------------
    private static OfficeToolExecutionResult _image(
        OfficeToolCall call, dynamic doc, dynamic selection)
    {
        call.RequireAction("list", "get", "create", "update", "apply", "delete", "export");
        call.ValidateProperties("path", "fileName", "fileId", "wrap", "width", "height",
            "altText", "title", "index", "position");

        // The revision map is read once, and liveIdx holds the InlineShapes item numbers that the
        // list, get and default branches may address.
        WordRevisionMap revFind = WordRevisionMap.Read(doc);
        int shapeCount = Convert.ToInt32(doc.InlineShapes.Count);
        Func<int, dynamic> rangeAt = (int i) => doc.InlineShapes.Item(i).Range;
        var liveIdx = WordTargets.LiveIndexes(shapeCount, rangeAt, revFind);

        // Returns an empty string when reading the alt text throws or yields null, so search and
        // listing never see null.
        Func<int, string> altAt = i =>
        {
            try { return Convert.ToString(doc.InlineShapes.Item(i).AlternativeText) ?? ""; }
            catch { return ""; }
        };

        switch (call.Action)
        {
            case "list":
            case "get":
            {
                // Shapes missing from the live list are reported as tracked deletions; for
                // example, 5 shapes with 2 live gives revDel = 3.
                int revDel = (int)doc.InlineShapes.Count - liveIdx.Count;
                if (liveIdx.Count == 0)
                {
                    // Fails only when the document has no inline shapes at all; if every shape is
                    // tracked-deleted, the call still succeeds and reports the count.
                    if (revDel <= 0)
                        return OfficeToolExecutionResult.Fail("No inline shapes in the document.");
                    return OfficeToolExecutionResult.Ok(
                        $"inlineShapes=0\nrevisionDeletedInlineShapes={revDel} " +
                        "(Track Changes deletion — hidden in Final view, not live.)");
                }
                var lines = new List<string> { $"inlineShapes={liveIdx.Count}" };
                if (revDel > 0)
                    lines.Add($"revisionDeletedInlineShapes={revDel} " +
                              "(Track Changes deletion — hidden in Final view, not live.)");
                if (call.Action == "get")
                {
                    // Get resolves one shape from the call's target, matching against alt text,
                    // and reports only that shape after the counts.
                    int n = _resolveLiveOm(call, liveIdx, _imageSearchText(doc, altAt), "image");
                    lines.Add(WordTargets.FindLine(altAt(n), _shapeState(doc, n)));
                    return OfficeToolExecutionResult.Ok(string.Join("\n", lines));
                }
                // Stops at MaxResults. Here r is the position in the live list, while n is the
                // document item number passed to COM.
                for (int r = 0; r < liveIdx.Count && r < call.MaxResults; r++)
                {
                    int n = liveIdx[r];
                    string alt = altAt(n);
                    string type = WordInlineShapeType.FindQuote(alt, Convert.ToInt32(doc.InlineShapes.Item(n).Type));
                    lines.Add(WordTargets.FindLine(type, _shapeState(doc, n)));
                }
                return OfficeToolExecutionResult.Ok(string.Join("\n", lines));
            }
            case "create":
            {
                string path = OfficeFileExport.ResolveInbound(call);
                // Only content sent as base64 creates a temporary file here, so only that path is
                // deleted in the finally block, even if insertion throws.
                string? ownedTemp = call.HasProperty("_contentBase64") ? path : null;
                string alt = call.GetString("altText");
                string fileName = System.IO.Path.GetFileName(path);
                try
                {
                    List<object> ranges = _insertRanges(doc, selection, call);
                    return _insertEach(call, ranges,
                        $"imageCreated file={fileName}",
                        $"image {fileName}", call.Preview,
                        range =>
                        {
                            dynamic dynRange = range;
                            // LinkToFile is false and SaveWithDocument is true, so the picture is
                            // embedded and no longer depends on the source file.
                            dynamic shape = dynRange.InlineShapes.AddPicture(path, false, true);
                            if (call.TryGetDouble("width", out var w)) shape.Width = w;
                            if (call.TryGetDouble("height", out var h)) shape.Height = h;
                            if (!string.IsNullOrWhiteSpace(alt))
                            {
                                // A failure to set alt text is ignored, so the inserted picture is
                                // kept.
                                try { shape.AlternativeText = alt; } catch { }
                            }
                        });
                }
                finally
                {
                    if (ownedTemp != null)
                    {
                        try { System.IO.File.Delete(ownedTemp); } catch { }
                    }
                }
            }
            default:
            {
                // Update, apply, delete and export all reach this branch. Any action not handled
                // below falls through to the update steps.
                int n = _resolveLiveOm(call, liveIdx, _imageSearchText(doc, altAt), "image");
                dynamic ani = doc.InlineShapes.Item(n);
                // Rejects a shape inside a tracked deletion before any export, delete or edit
                // touches it.
                WordRevisionMap.RejectIfDeleted(ani.Range);
                if (call.Action == "export")
                    return _imageExport(ani, n);
                if (call.Action == "delete")
                {
                    if (call.Preview)
                        return OfficeToolExecutionResult.Preview($"would delete image #{n}");
                    _deleteObject(ani, ani.Range);
                    return OfficeToolExecutionResult.Ok($"imageDeleted #{n}");
                }
                // update
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview($"would update image #{n}");
                // Only supplied values are applied; blank alt text or title leaves the existing
                // value unchanged rather than clearing it.
                if (call.TryGetDouble("width", out var w)) ani.Width = w;
                if (call.TryGetDouble("height", out var h)) ani.Height = h;
                var alt = call.GetString("altText");
                if (!string.IsNullOrWhiteSpace(alt))
                {
                    try { ani.AlternativeText = alt; } catch { }
                }
                var title = call.GetString("title");
                if (!string.IsNullOrWhiteSpace(title))
                {
                    try { ani.Title = title; } catch { }
                }
                return OfficeToolExecutionResult.Ok($"imageUpdated #{n}");
            }
        }
    }

}
