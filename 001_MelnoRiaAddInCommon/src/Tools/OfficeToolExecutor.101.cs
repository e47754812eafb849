/*
 * Applies formatting requested by a tool call to Word objects: character properties (bold, italic,
 * underline, font name, size, color, highlight), paragraph properties (alignment, spacing) and
 * named styles that combine both. For a style, _applyStyleProperties sends its Font through the
 * character path and its ParagraphFormat through the paragraph path. Only properties present in
 * the call are written, so everything else keeps its current value. Bad values throw
 * OfficeToolArgumentException, and properties set before the failing one are not rolled back.
 */
using System;
using System.Text;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>Executes office_* tool calls against the host's Word/Excel COM object.</summary>
    public static partial class OfficeToolExecutor
    {
        /// <summary>
        /// Font properties are applied first, so a character style that also asks for alignment
        /// keeps its font changes even though the call then throws.
        /// </summary>
        private static void _applyStyleProperties(dynamic style, OfficeToolCall call, bool isCharacterStyle)
        {
            _applyCharacterFormatting(style.Font, call, isFontObject: true);
            // Returns early when none of the three paragraph keys is present, which lets character
            // styles pass without error.
            if (!(call.HasProperty("alignment") || call.HasProperty("spaceBefore") || call.HasProperty("spaceAfter")))
                return;
            if (isCharacterStyle)
                throw new OfficeToolArgumentException(
                    "alignment/spaceBefore/spaceAfter need a paragraph style — character styles carry font properties only.");
            _applyParagraphFormatting(style.ParagraphFormat, call);
        }

        // ---- shared formatting engine (paragraph + character + named styles) ----

        private static void _applyCharacterFormatting(dynamic rangeOrFont, OfficeToolCall call, bool isFontObject = false)
        {
            // Range callers leave isFontObject false and the range's Font is used, while style
            // callers pass the Font object itself.
            dynamic font = isFontObject ? rangeOrFont : rangeOrFont.Font;
            bool flag;
            // Word expects 1 and 0 here rather than a bool; when TryGetBool fails, the property is
            // left unchanged.
            if (call.TryGetBool("bold", out flag)) font.Bold = flag ? 1 : 0;
            if (call.TryGetBool("italic", out flag)) font.Italic = flag ? 1 : 0;
            if (call.TryGetBool("underline", out flag)) font.Underline = flag ? 1 : 0;
            var fontName = call.GetString("fontName");
            // Null, empty and whitespace-only values count as absent.
            if (!string.IsNullOrWhiteSpace(fontName)) font.Name = fontName;
            double size;
            if (call.TryGetDouble("fontSize", out size)) font.Size = size;
            var fontColor = call.GetString("fontColor");
            if (!string.IsNullOrWhiteSpace(fontColor)) font.Color = WordFontColor.Parse(fontColor);
            var highlight = call.GetString("highlight");
            // Highlight can only be written on a range, so on a style's Font it throws with rule
            // STYLE_FOR_NAMED_LOOK.
            if (!string.IsNullOrWhiteSpace(highlight) && !isFontObject)
                rangeOrFont.HighlightColorIndex = _mapHighlightColor(highlight);
            else if (!string.IsNullOrWhiteSpace(highlight) && isFontObject)
                throw OfficeToolArgumentException.ForRule(
                    "STYLE_FOR_NAMED_LOOK",
                    "highlight is a range property — use word_format action=apply, not a style.");
        }

        private static void _applyParagraphFormatting(dynamic paragraphFormat, OfficeToolCall call)
        {
            var align = call.GetString("alignment");
            if (!string.IsNullOrWhiteSpace(align))
            {
                // 0=left, 1=center, 2=right, 3=justify
                switch (align.Trim().ToLowerInvariant())
                {
                    case "left": paragraphFormat.Alignment = 0; break;
                    case "center": paragraphFormat.Alignment = 1; break;
                    case "right": paragraphFormat.Alignment = 2; break;
                    case "justify": paragraphFormat.Alignment = 3; break;
                    default:
                        throw new OfficeToolArgumentException(
                            "alignment '" + align + "' is unknown. Allowed: left, center, right, justify.");
                }
            }
            double value;
            // The numbers are passed to Word exactly as given, with no range check here.
            if (call.TryGetDouble("spaceBefore", out value)) paragraphFormat.SpaceBefore = value;
            if (call.TryGetDouble("spaceAfter", out value)) paragraphFormat.SpaceAfter = value;
        }

        /// <summary>
        /// Returns the paragraph's localized style name, or "unknown" when it converts to null, or
        /// "mixed" when reading it throws.
        /// </summary>
        private static string _paragraphStyleName(dynamic paragraph)
        {
            try { return Convert.ToString(paragraph.Range.Style.NameLocal) ?? "unknown"; }
            catch (Exception) { return "mixed"; }
        }

        /// <summary>
        /// Matches English and German aliases after trimming and lowercasing, so "Gelb" and
        /// "yellow" both return 7. Several aliases share one index.
        /// </summary>
        private static int _mapHighlightColor(string name)
        {
            switch (name.Trim().ToLowerInvariant())
            {
                case "none": case "off": case "clear": return 0;
                case "gelb": case "yellow": return 7;
                case "grün": case "green": case "gruen": case "brightgreen": return 4;
                case "cyan": case "turquoise": return 3;
                case "pink": case "rosa": return 5;
                case "blue": case "blau": return 2;
                case "red": case "rot": return 6;
                case "darkblue": return 9;
                case "teal": return 10;
                case "darkgreen": return 11;
                case "violet": case "purple": return 12;
                case "darkred": return 13;
                case "orange": case "darkyellow": return 14;
                case "gray": case "grey": case "gray50": return 15;
                case "gray25": case "lightgray": return 16;
                case "black": return 1;
                // Any name not listed above throws, and the message names only some of the
                // accepted values.
                default:
                    throw new OfficeToolArgumentException(
                        "highlight '" + name + "' is unknown. Allowed: yellow, green, pink, blue, red, " +
                        "turquoise, none (plus dark variants).");
            }
        }
    }
}
