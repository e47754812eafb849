using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// Rule-based executor that calls the appropriate Office COM API for each
    /// tool, using ToolResults from the preceding phases as parameters.
    /// </summary>
    public static partial class OfficeToolExecutor
    {
        // -- Style property extraction ------------------------------------
        //
        // Reads the current font and paragraph properties of a Word style
        // into flat keys (fontName/fontSize/...), so they can be compared
        // with the values a plan asks for.

        private static Dictionary<string, string> _stylePropertyMap(dynamic style)
        {
            // Keys are case-insensitive, so a plan asking for "FontName" or "BOLD" matches these
            // entries.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            map["fontName"] = Convert.ToString(style.Font.Name) ?? "";
            map["fontSize"] = Convert.ToString(style.Font.Size) ?? "";
            map["fontColor"] = WordFontColor.Format(Convert.ToInt32(style.Font.Color));
            // Word reports true as a nonzero value rather than 1, so compare with zero.
            map["bold"] = (Convert.ToInt32(style.Font.Bold) != 0).ToString();
            map["italic"] = (Convert.ToInt32(style.Font.Italic) != 0).ToString();
            // Underline holds an underline kind rather than a flag; any kind other than none
            // counts as underlined.
            map["underline"] = (Convert.ToInt32(style.Font.Underline) != 0).ToString();
            // When the base style can't be read, basedOn is left empty so the other properties are
            // still returned.
            try { map["basedOn"] = Convert.ToString(style.BaseStyle.NameLocal) ?? ""; } catch (Exception) { map["basedOn"] = ""; }

            // Character styles carry no alignment / spacing properties;
            // ParagraphFormat throws for them.
            if (Convert.ToInt32(style.Type) != 2)
            {
                map["alignment"] = _alignmentName(Convert.ToInt32(style.ParagraphFormat.Alignment));
                map["spaceBefore"] = Convert.ToString(style.ParagraphFormat.SpaceBefore) ?? "";
                map["spaceAfter"] = Convert.ToString(style.ParagraphFormat.SpaceAfter) ?? "";
            }

            return map;
        }
    }
}
