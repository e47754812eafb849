/*
 * Exports a range of PowerPoint slides to PNG files and reports what was written.
 * _powerpointRender checks the action and properties. It resolves either one slide or a from/to
 * range against the slide count, checks the cap and the image size, then exports each slide into a
 * new temporary directory. Each PNG path goes into the result's artifact list, and a text summary
 * gives each slide's title and byte size plus the elapsed time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.XPath;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// Runs tool calls against the Office COM object models.
    /// </summary>
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _powerpointRender(OfficeToolCall call, dynamic pres)
        {
            call.RequireAction(new[] { "export" });
            call.ValidateProperties(new[] { "slide", "from", "to", "width", "height" });
            if (call.Preview)
            {
                throw new OfficeToolArgumentException("preview has no meaning for an export — it reads slides and changes no document.");
            }

            // The slide count is read once and bounds every slide number below, which is 1-based
            // as Slides.Item expects.
            int count = (int)pres.Slides.Count;
            if (count == 0)
            {
                return OfficeToolExecutionResult.Fail("Presentation has no slides to export.");
            }

            int from;
            int to;
            if (call.HasProperty("slide"))
            {
                if (call.HasProperty("from") || call.HasProperty("to"))
                {
                    throw new OfficeToolArgumentException("slide= addresses one slide, from=/to= a range — pass one of them, not both.");
                }
                // slide=3 becomes the range 3..3, so a single slide passes through the same bounds
                // and cap checks as a range.
                from = to = call.RequireInt("slide");
            }
            else
            {
                from = call.GetInt("from", 1);
                // With neither from nor to given, the range is the whole deck, 1..count, still
                // subject to the cap.
                to = call.GetInt("to", count);
            }
            // With 10 slides, from=4 to=12 fails because to exceeds count, and from=5 to=3 fails
            // as an inverted range; slide=0 fails on from < 1.
            if (from < 1 || to > count || from > to)
            {
                throw new OfficeToolArgumentException(
                    $"Slide range {from}..{to} is outside 1..{count}.");
            }
            // The range is already known to be valid here, so wanted is at least 1.
            int wanted = to - from + 1;
            if (wanted > RenderMaxSlides)
            {
                throw new OfficeToolArgumentException(
                    $"{wanted} slides requested, {RenderMaxSlides} is the cap per call — " +
                    "export the slides you actually need to look at.");
            }
            int width = call.GetInt("width", RenderDefaultWidth);
            int height = call.GetInt("height", RenderDefaultHeight);
            // Each dimension is checked on its own; no aspect ratio is enforced between them.
            if (width < 640 || width > 3840 || height < 360 || height > 2160)
            {
                throw new OfficeToolArgumentException(
                    $"width/height {width}x{height} is out of range (640..3840 x 360..2160).");
            }

            // Each call gets its own directory, so no call can read a previous call's PNG back.
            string dir = Path.Combine(Path.GetTempPath(),
                                      "melnoria-proof-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);

            var result = OfficeToolExecutionResult.Ok("");
            var rendered = new List<string>();
            DateTime started = DateTime.UtcNow;
            for (int number = from; number <= to; number++)
            {
                dynamic slide = pres.Slides.Item(number);
                // D3 pads the number, so slide 7 becomes slide-007.png and the names sort in slide
                // order.
                string path = Path.Combine(dir, $"slide-{number:D3}.png");
                // Synchronous: returns once PowerPoint has written the file.
                slide.Export(path, "PNG", width, height);
                if (!File.Exists(path))
                {
                    return OfficeToolExecutionResult.Fail(
                        $"PowerPoint reported no error but wrote no file for slide {number}.");
                }
                result.ArtifactPaths.Add(path);

                // Line breaks in the title become spaces so that each slide keeps to one summary
                // line.
                string title = _powerpointSlideTitle(slide).Replace('\v', ' ').Replace('\r', ' ').Replace('\n', ' ');
                rendered.Add($"slide={number} title=\"{_shorten(title, 60)}\" " +
                             $"bytes={new FileInfo(path).Length}");
            }
            // The timing covers only the export loop, not validation or directory creation.
            int elapsedMs = (int)(DateTime.UtcNow - started).TotalMilliseconds;

            result.Data =
                $"exported={result.ArtifactPaths.Count} size={width}x{height} elapsedMs={elapsedMs}\n" +
                string.Join("\n", rendered) +
                "\nThe pane uploads each PNG and appends fileId= lines below. Look at a render with describeImage(fileId) — the image is not in this result.";
            return result;
        }
    }
}
