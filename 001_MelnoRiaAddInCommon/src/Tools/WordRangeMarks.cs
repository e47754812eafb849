namespace MelnoRia.AddIn.Common.Tools;

using System;

/// <summary>
/// Word-range mark handling shared by <c>sentences</c> and <c>paragraphs</c>.
/// </summary>
/// <remarks>
/// A range's <c>.Text</c> ends with the boundary marks it spans, and
/// neighbouring ranges overlap at those marks. Counting them as content makes
/// consecutive ranges overlap and corrupts every natural-order mapping derived
/// from them (paraId/index, sentence text). Excluding the marks can
/// legitimately yield an empty document paragraph or sentence, so emptiness
/// must be tested against the excluded range.
/// </remarks>
internal static class WordRangeMarks
{
    /// <summary>
    /// Counts the boundary marks a range's text ends with: paragraph (<c>\r</c>),
    /// line feed (<c>\n</c>) and cell/row end (<c>\a</c>).
    /// </summary>
    /// <param name="text">A range's <c>.Text</c>.</param>
    public static int TrailingCount(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }

        var count = 0;

        // Walks back from the end and stops at the first character that is not a mark, so marks
        // inside the text are never counted. Text made only of marks counts all of them, e.g.
        // "\r\a" gives 2.
        for (var index = text.Length - 1; index >= 0; index--)
        {
            switch (text[index])
            {
                case '\r':  // paragraph
                case '\n':  // line feed
                case '\a':  // cell/row end
                    count++;
                    break;
                default:
                    return count;
            }
        }

        return count;
    }

    /// <summary>
    /// Shrinks <paramref name="range"/> by its trailing boundary marks (see
    /// <see cref="TrailingCount"/>) so consecutive ranges don't overlap.
    /// </summary>
    /// <param name="range">A Word <c>Range</c>.</param>
    public static void ExcludeTrailing(dynamic range)
    {
        // A null Text converts to an empty string and counts as zero marks, leaving the range
        // untouched.
        int trailing = TrailingCount((string?)Convert.ToString(range.Text) ?? string.Empty);
        if (trailing == 0)
        {
            return;
        }

        int start = Convert.ToInt32(range.Start);
        // Start stays fixed and End moves back by one position per trailing mark, e.g. Start 10,
        // End 15 with text ending "\r\a" becomes 10..13.
        int end = Convert.ToInt32(range.End) - trailing;
        // Clamped so End never falls below Start; a range holding only marks collapses to an empty
        // range at Start.
        range.SetRange(start, end > start ? end : start);
    }

    /// <summary>
    /// <c>true</c> when nothing but boundary marks remains once trailing marks
    /// are excluded — an empty document paragraph or an empty table cell.
    /// </summary>
    /// <param name="range">A Word <c>Range</c>.</param>
    public static bool IsContentEmpty(dynamic range)
    {
        // This shrinks the caller's range in place, so after the call the range no longer spans
        // its trailing marks.
        ExcludeTrailing(range);
        return Convert.ToInt32(range.End) <= Convert.ToInt32(range.Start);
    }

    /// <summary>
    /// Turns <c>\r\n</c> and <c>\n</c> line breaks into Word paragraph marks (<c>\r</c>).
    /// </summary>
    /// <param name="text">Text to insert into a document.</param>
    public static string NormalizeParagraphBreaks(string text)
    {
        // The pair must be replaced first: turning lone "\n" into "\r" first would leave "\r\n" as
        // "\r\r", two paragraphs instead of one.
        if (text.IndexOf("\r\n", StringComparison.Ordinal) >= 0)
        {
            text = text.Replace("\r\n", "\r");
        }

        if (text.IndexOf('\n') >= 0)
        {
            text = text.Replace("\n", "\r");
        }

        return text;
    }

    /// <summary>
    /// Normalizes <paramref name="text"/> and makes it end with a paragraph mark,
    /// so it becomes a paragraph of its own when inserted before another one.
    /// </summary>
    /// <param name="text">Text to insert into a document.</param>
    public static string AsNewParagraphBefore(string text)
    {
        var normalized = NormalizeParagraphBreaks(text);
        // Adds a mark only when one is missing, so text already ending in a paragraph mark does
        // not gain an empty paragraph.
        if (!normalized.EndsWith("\r", StringComparison.Ordinal))
        {
            return normalized + "\r";
        }

        return normalized;
    }

    /// <summary>
    /// Normalizes <paramref name="text"/> and makes it start with a paragraph mark,
    /// so it becomes a paragraph of its own when inserted after another one.
    /// </summary>
    /// <param name="text">Text to insert into a document.</param>
    public static string AsNewParagraphAfter(string text)
    {
        var normalized = NormalizeParagraphBreaks(text);
        // Empty text becomes a single "\r", which still inserts one empty paragraph.
        if (!normalized.StartsWith("\r", StringComparison.Ordinal))
        {
            return "\r" + normalized;
        }

        return normalized;
    }
}
