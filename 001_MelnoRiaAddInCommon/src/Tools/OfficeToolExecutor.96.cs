/*
 * Reads a Word range's font, highlight, shading, border and paragraph settings through late-bound
 * COM calls and returns them as a string map keyed by format property name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        /// <summary>
        /// Every one of the twelve entries is stored as text, whatever its COM type.
        /// </summary>
        private static Dictionary<string, string> _describeRangeFormat(dynamic range)
        {
            dynamic font = range.Font;
            // Keys ignore case, so a lookup of "FontSize" finds the "fontSize" entry.
            var fmt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            fmt["fontName"] = (string)Convert.ToString(font.Name) ?? "";
            // Invariant culture keeps a decimal point in sizes such as 10.5, whatever the user's
            // locale.
            fmt["fontSize"] = Convert.ToString(font.Size, CultureInfo.InvariantCulture) ?? "";
            fmt["fontColor"] = (string)WordFontColor.Format(Convert.ToInt32(font.Color));
            // Any nonzero value counts as set, so COM true (-1) reads as "True"; for underline,
            // every nonzero underline style counts too. Word's undefined value reads as "mixed".
            fmt["bold"] = _toggleText(font.Bold);
            fmt["italic"] = _toggleText(font.Italic);
            fmt["underline"] = _toggleText(font.Underline);
            // The highlight is stored as the raw color index number, not as a name.
            fmt["highlight"] = (string)Convert.ToString(Convert.ToInt32(range.HighlightColorIndex)) ?? "";
            fmt["shading"] = _describeShading(range);
            fmt["border"] = _describeBorder(range);
            fmt["alignment"] = _alignmentName(Convert.ToInt32(range.ParagraphFormat.Alignment));
            // Spacing values use invariant culture for the same reason as the font size.
            fmt["spaceBefore"] = (string)Convert.ToString(range.ParagraphFormat.SpaceBefore, CultureInfo.InvariantCulture) ?? "";
            fmt["spaceAfter"] = (string)Convert.ToString(range.ParagraphFormat.SpaceAfter, CultureInfo.InvariantCulture) ?? "";
            return fmt;
        }
    }
}
