/*
 * Replaces one named section of the open PowerPoint deck with all the slides of a pptx file at
 * tempPath. The section is looked up by name, its position is recorded, and the file is opened
 * briefly to count its slides. Only after both checks pass are the section and its slides deleted
 * and the file's slides inserted at the same position. A section with the original name is then
 * re-created over the inserted slides.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Windows.Forms;
using MelnoRia.AddIn.Common;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _powerpointDeckReplace(OfficeToolCall call, dynamic app, string tempPath)
        {
            // The active presentation is the open user deck to update in place.
            dynamic activePresentation = app.ActivePresentation
                                         ?? throw new OfficeToolArgumentException(
                                             "mode=replace requires an active presentation.");
            // Names are matched case-insensitively against the 1-based section indexes, and the
            // first match wins.
            string sectionName = call.RequireString("sectionName");
            dynamic sectionProperties = activePresentation.SectionProperties;
            int sectionCount = (int)sectionProperties.Count;
            int targetSection = -1;
            for (int index = 1; index <= sectionCount; index++)
            {
                string name = Convert.ToString(sectionProperties.Name(index)) ?? string.Empty;
                if (string.Equals(name, sectionName, StringComparison.OrdinalIgnoreCase))
                {
                    targetSection = index;
                    break;
                }
            }
            if (targetSection < 1)
            {
                // Builds the list of existing names so the error shows the caller which names are
                // valid.
                var names = new List<string>();
                for (int index = 1; index <= sectionCount; index++)
                {
                    names.Add(Convert.ToString(sectionProperties.Name(index)) ?? "");
                }

                throw new OfficeToolArgumentException(
                    $"No section named '{sectionName}' in the active presentation. " +
                    $"Existing sections: {(names.Count > 0 ? string.Join(", ", names) : "(none)")}. " +
                    "Use mode=insert for the first build.");
            }

            int sectionFirstSlide = (int)sectionProperties.FirstSlide(targetSection);
            int sectionSlideCount = (int)sectionProperties.SlidesCount(targetSection);

            int sourceSlideCount;
            // Opens the file read-only and without a window only to count its slides, and closes
            // it even if counting fails.
            dynamic source = app.Presentations.Open(tempPath, -1, 0, 0);
            try
            {
                sourceSlideCount = (int)source.Slides.Count;
            }
            finally
            {
                source.Close();
            }
            // Checked before anything is deleted, so an empty file leaves the deck untouched.
            if (sourceSlideCount < 1)
            {
                throw new OfficeToolArgumentException("Source pptx has no slides to insert.");
            }

            // Passing true deletes the section's slides along with the section.
            sectionProperties.Delete(targetSection, true);
            int insertAt = sectionFirstSlide - 1; // 0 when the section started at slide 1
            // For example, a section that started at slide 5 gives insertAt 4, so the new slides
            // follow slide 4 and begin at slide 5.
            activePresentation.Slides.InsertFromFile(tempPath, insertAt, 1, sourceSlideCount);

            // Re-creates the deleted section at the first inserted slide.
            int resultingSectionIndex = (int)activePresentation.SectionProperties.AddBeforeSlide(insertAt + 1, sectionName);

            return OfficeToolExecutionResult.Ok(
                $"Replaced section '{sectionName}': removed {sectionSlideCount} slide(s), " +
                $"inserted {sourceSlideCount} slide(s) at index {insertAt + 1} " +
                $"(sectionIndex={resultingSectionIndex}). The open presentation was updated in place.");
        }

    }
}
