using System;

namespace MelnoRia.AddIn.Common.Tools;

/// <summary>
/// Colour text to the OLE colour Office's Color/RGB properties take (red + green*256 + blue*65536)
/// and back. The layout is Word's, so the vocabulary is <see cref="WordFontColor"/>'s.
/// </summary>
internal static class ExcelOleColor
{
    /// <summary>
    /// <c>#RRGGBB</c> or a colour name from <see cref="WordFontColor"/> to the OLE colour.
    /// </summary>
    public static int Parse(string raw)
    {
        // The message names no argument, because fill, line and font colours all come through here.
        if (WordFontColor.TryResolve(raw, out int ole)) return ole;
        throw new OfficeToolArgumentException(
            $"colour '{raw}' is unknown. Use #RRGGBB or a name: black, white, gray, navy, blue, red, green, teal, orange, purple, gold, anthrazit.");
    }

    /// <summary>OLE colour to "#RRGGBB" (the high byte is ignored).</summary>
    public static string ToHex(int ole) => PowerPointBrand.OleRgbToHex(ole);

    /// <summary>
    /// The words that ask for no colour at all (the shading vocabulary of
    /// <see cref="WordShadingColor"/>): none, clear, off.
    /// </summary>
    public static bool IsClear(string raw)
    {
        string n = (raw ?? "").Trim().ToLowerInvariant();
        return n == "none" || n == "clear" || n == "off";
    }
}
