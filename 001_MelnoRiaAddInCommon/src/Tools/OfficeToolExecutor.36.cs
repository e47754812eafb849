/*
 * Inserts every slide of the .pptx at tempPath into the active presentation after a chosen slide,
 * then tries to group them under a new named section. The source file is opened only to count its
 * slides and is closed before the insert, which reads the file again by path.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _powerpointDeckInsert(OfficeToolCall call, dynamic app, string tempPath)
{
    dynamic presentation = (dynamic)app.ActivePresentation
        ?? throw new OfficeToolArgumentException("mode=insert requires an active presentation.");
    int sourceCount;
    dynamic source = null;
    try
    {
        // The source is opened only to read its slide count; the finally block closes it even if
        // counting throws.
        source = app.Presentations.Open(tempPath, -1, 0, 0);
        sourceCount = (int)source.Slides.Count;
    }
    finally
    {
        if (source != null)
        {
            source.Close();
        }
    }

    if (sourceCount < 1)
    {
        throw new OfficeToolArgumentException("Source pptx has no slides to insert.");
    }

    int slideCount = (int)presentation.Slides.Count;
    // With no afterSlide, slides are appended after the last one.
    int afterSlide = slideCount;
    if (call.TryGetProperty("afterSlide", out var afterEl))
    {
        int value;
        // Accepts either a JSON number or a numeric string.
        if (afterEl.ValueKind == JsonValueKind.Number)
        {
            value = afterEl.GetInt32();
        }
        else if (!int.TryParse(afterEl.GetString(), out value))
        {
            throw new OfficeToolArgumentException("afterSlide must be an integer.");
        }

        // For a 5-slide deck the valid range is 0..5, where 0 inserts before slide 1.
        if (value < 0 || value > slideCount)
        {
            throw new OfficeToolArgumentException(
                $"afterSlide must be 0..{slideCount} (0 = before first slide).");
        }

        afterSlide = value;
    }

    // One-based index of the first inserted slide, e.g. afterSlide 3 gives 4.
    int insertStart = afterSlide + 1;
    string sectionName = $"GARVARIO Deck {DateTime.Now:yyyy-MM-dd HH:mm}";
    if (call.TryGetProperty("sectionName", out var sectionEl))
    {
        string n = (sectionEl.GetString() ?? "").Trim();
        if (!string.IsNullOrEmpty(n))
        {
            sectionName = n;
        }
    }

    // Passing afterSlide as the index and 1..sourceCount as the range copies all source slides
    // after that position.
    presentation.Slides.InsertFromFile(tempPath, insertStart - 1, 1, sourceCount);
    int sectionIndex = -1;
    try
    {
        dynamic props = presentation.SectionProperties;
        // The section starts at the first inserted slide.
        sectionIndex = (int)props.AddBeforeSlide(insertStart, sectionName);
    }
    catch (Exception ex)
    {
        // The slides stay inserted, so a failed section still returns Ok.
        return OfficeToolExecutionResult.Ok(
            $"Inserted {sourceCount} slide(s) at index {insertStart}. " +
            $"Section could not be created ({ex.Message}). Undo tip: delete the inserted slides manually.");
    }

    return OfficeToolExecutionResult.Ok(
        $"Inserted {sourceCount} slide(s) as section '{sectionName}' " +
        $"(sectionIndex={sectionIndex}, firstSlide={insertStart}). " +
        "Undo tip: delete that section to remove the inserted slides.");
}
    }
}
