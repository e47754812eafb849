/*
 * Turns PowerPoint theme-scheme values into a checked six-field theme and renders it as a text
 * line or an anonymous object. OleRgbToHex converts OLE color integers to #RRGGBB strings.
 * FromScheme checks such hex strings and the font names, then assigns scheme slots to named roles.
 * FormatThemeLine and ToPayload output the resulting PowerPointBrandTheme with its fields in the
 * same order.
 */
using System;
using System.Text;

namespace MelnoRia.AddIn.Common.Tools;

/// <summary>The active PowerPoint theme.</summary>
public readonly struct PowerPointBrandTheme
{
    public PowerPointBrandTheme(
        string primaryColor,
        string accentColor,
        string backgroundColor,
        string secondaryColor,
        string headingFont,
        string bodyFont)
    {
        PrimaryColor = primaryColor;
        AccentColor = accentColor;
        BackgroundColor = backgroundColor;
        SecondaryColor = secondaryColor;
        HeadingFont = headingFont;
        BodyFont = bodyFont;
    }

    /// <summary>Scheme primary (dk2)</summary>
    public string PrimaryColor { get; }

    /// <summary>Scheme accent (accent1)</summary>
    public string AccentColor { get; }

    /// <summary>body background (lt1)</summary>
    public string BackgroundColor { get; }

    /// <summary>body foreground (dk1)</summary>
    public string SecondaryColor { get; }

    /// <summary>major Latin (heading)</summary>
    public string HeadingFont { get; }

    /// <summary>minor Latin (body)</summary>
    public string BodyFont { get; }
}

/// <summary>
/// Shared brand arithmetic for the PowerPoint add-in.
/// </summary>
public static class PowerPointBrand
{
    /// <summary>
    /// OLE colors keep red in the low byte and blue in the third, so 0x0000FF gives "#FF0000" and
    /// 0xFF0000 gives "#0000FF"; bits above the third byte are ignored.
    /// </summary>
    public static string OleRgbToHex(int oleRgb)
    {
        var red = oleRgb & 0xFF;
        var green = (oleRgb >> 8) & 0xFF;
        var blue = (oleRgb >> 16) & 0xFF;

        return $"#{red:X2}{green:X2}{blue:X2}";
    }

    /// <summary>Maps PowerPoint scheme roles onto consumer names. Raw slots stay in the callers.</summary>
    public static PowerPointBrandTheme FromScheme(
        string dk1, string lt1, string dk2,
        string accent1, string heading, string body)
    {
        // Slots are checked in the order dk2, lt1, dk1, then accent1, heading and body as the
        // constructor arguments are evaluated, and the first bad one throws ArgumentException
        // naming that slot.
        var primary = _requireHex(dk2, nameof(dk2));
        var background = _requireHex(lt1, nameof(lt1));
        var secondary = _requireHex(dk1, nameof(dk1));
        if (string.Equals(secondary, primary, StringComparison.OrdinalIgnoreCase))
            secondary = primary;

        return new PowerPointBrandTheme(
            primaryColor: primary,
            accentColor: _requireHex(accent1, nameof(accent1)),
            backgroundColor: background,
            secondaryColor: secondary,
            headingFont: _requireFace(heading, nameof(heading)),
            bodyFont: _requireFace(body, nameof(body)));
    }

    public static string FormatThemeLine(PowerPointBrandTheme theme)
    {
        // The result is one line: the word theme followed by space-separated key=value pairs in a
        // fixed order.
        var sb = new StringBuilder("theme ");
        sb.Append("primary=");
        sb.Append(theme.PrimaryColor);
        sb.Append(" accent=");
        sb.Append(theme.AccentColor);
        sb.Append(" background=");
        sb.Append(theme.BackgroundColor);
        sb.Append(" secondary=");
        sb.Append(theme.SecondaryColor);
        sb.Append(" heading=");
        sb.Append(theme.HeadingFont);
        sb.Append(" body=");
        sb.Append(theme.BodyFont);
        return sb.ToString();
    }

    /// <summary>
    /// Property names are camelCase versions of the same six fields.
    /// </summary>
    public static object ToPayload(PowerPointBrandTheme theme) => new
    {
        primaryColor = theme.PrimaryColor,
        accentColor = theme.AccentColor,
        backgroundColor = theme.BackgroundColor,
        secondaryColor = theme.SecondaryColor,
        headingFont = theme.HeadingFont,
        bodyFont = theme.BodyFont
    };

    private static string _requireHex(string raw, string role)
    {
        // A null raw value is treated as empty, so it fails the check and throws.
        var trimmed = (raw ?? "").Trim();
        // Only the shape is checked, seven characters with a leading '#', and the result is
        // uppercased, so "#a1b2c3" becomes "#A1B2C3".
        if (trimmed.Length == 7 && trimmed[0] == '#')
            return trimmed.ToUpperInvariant();

        throw new ArgumentException($"theme {role} must be #RRGGBB, got '{raw}'.");
    }

    private static string _requireFace(string raw, string role)
    {
        var trimmed = (raw ?? "").Trim();
        // Font names are trimmed, and a blank name throws.
        if (trimmed.Length == 0)
            throw new ArgumentException($"theme {role} font is empty.");
        return trimmed;
    }
}
