/*
 * Builds a newline-joined text digest of a PowerPoint presentation reached through a dynamic
 * object: header fields, one line per scanned slide, an optional theme line, a shape and section
 * inventory, and a closing usage hint. Shape counters are accumulated by reference across the
 * slide loop.
 */
using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class OfficeDigests
    {
        public static string BuildPowerPoint(dynamic pres, int activeSlideIndex)
        {
            int slideCount = (int)pres.Slides.Count;
            var lines = new List<string>();
            lines.Add(string.Format("name={0}", _safe(pres.Name)));
            lines.Add($"slides={slideCount}");
            lines.Add($"activeSlideIndex={activeSlideIndex}");
            lines.Add("slides:");

            // Only the first MaxSlides slides are listed and counted, so the inventory reflects
            // scanned slides only; with 40 slides and a limit of 25, 25 are listed and "... 15
            // more slides" is added.
            int scanned = Math.Min(slideCount, MaxSlides);
            int tables = 0, charts = 0, pics = 0, drawShapes = 0;
            // Indexing starts at 1, as the Slides collection is 1-based.
            for (int i = 1; i <= scanned; i++)
            {
                dynamic slide = pres.Slides[i];
                lines.Add("  " + _powerpointSlideLine(i, slide));
                _powerpointCountShapes(slide, ref tables, ref charts, ref pics, ref drawShapes);
            }
            if (slideCount > MaxSlides)
                lines.Add($"  ... {slideCount - MaxSlides} more slides");
            if (slideCount == 0)
                lines.Add("  (none)");

            // The theme line is added only when the theme can be read.
            if (TryReadTheme(pres, out PowerPointBrandTheme pptBrand))
                lines.Add(PowerPointBrand.FormatThemeLine(pptBrand));

            int sections = 0;
            // Any exception reading the sections leaves the count at 0 instead of aborting the
            // digest.
            try { sections = (int)pres.SectionProperties.Count; }
            catch { }

            lines.Add("inventory: " + SheetStructure.SlideInventoryLine(
                ("tables", tables, "powerpoint_table"),
                ("charts", charts, "powerpoint_chart"),
                ("pictures", pics, "powerpoint_image"),
                ("drawingShapes", drawShapes, "powerpoint_shape"),
                ("sections", sections, "powerpoint_section")));
            lines.Add("notShown: the inventory " + SheetStructure.ScanNote(scanned, slideCount) + ".");

            lines.Add("Use this digest for overview. Detail: powerpoint_slide action=get index=N or powerpoint_content action=get.");
            return string.Join("\n", lines);
        }
    }
}
