using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace MelnoRia.AddIn.Common.Tools;

/// <summary>
/// Well-known text-colour names (plus <c>#RRGGBB</c> hex) to the BGR long
/// <c>Range/Font.Color</c> Word expects, and back for readback.
/// </summary>
public static class WordFontColor
{
    /// <summary>The anthrazit text tone.</summary>
    public const string AnthrazitHex = "#36454F";

    /// <summary>BGR long for an RGB triple (Word's Color layout).</summary>
    public static int Rgb(int r, int g, int b) => r + (g << 8) + (b << 16);

    /// <summary>True when <paramref name="raw"/> names a colour the format tools accept.</summary>
    public static bool TryResolve(string? raw, out int rgb)
    {
        rgb = 0;
        // Null, empty and blank input is rejected here, before Parse would call Trim on null.
        if (string.IsNullOrWhiteSpace(raw)) return false;
        // Only the tool's own argument exception is turned into false; any other exception from
        // Parse still propagates.
        try { rgb = Parse(raw); return true; } catch (OfficeToolArgumentException) { return false; }
    }

    /// <summary>
    /// Resolve a colour name or <c>#RRGGBB</c> to the BGR long
    /// (<c>automatic</c> -> -16777216, Word's Wdcolorautomatic).
    /// </summary>
    public static int Parse(string raw)
    {
        string n = raw.Trim();
        // Only an exact seven-character "#RRGGBB" takes the hex path; "#FFF" or a longer string
        // falls to the name switch and is reported as an unknown name.
        if (n.StartsWith("#", StringComparison.Ordinal) && n.Length == 7)
        {
            try
            {
                int r = Convert.ToInt32(n.Substring(1, 2), 16);
                int g = Convert.ToInt32(n.Substring(3, 2), 16);
                int b = Convert.ToInt32(n.Substring(5, 2), 16);
                return Rgb(r, g, b);
            }
            catch (Exception)
            {
                throw new OfficeToolArgumentException($"fontColor '{raw}' is not a valid #RRGGBB hex colour.");
            }
        }

        // ToLowerInvariant leaves "ß", "ü" and "ä" unchanged, so "Weiß" lowercases to "weiß" and
        // matches; ASCII spellings such as "weiss" and "gruen" are listed as well.
        switch (n.ToLowerInvariant())
        {
            case "automatic" or "auto": return -16777216;
            case "anthrazit" or "anthracite" or "charcoal": return Rgb(0x36, 0x45, 0x4F);
            case "black" or "schwarz": return Rgb(0, 0, 0);
            case "weiß" or "white" or "weiss": return Rgb(255, 255, 255);
            case "gray" or "grau" or "grey": return Rgb(128, 128, 128);
            case "darkgray" or "darkgrey": return Rgb(64, 64, 64);
            case "navy" or "dunkelblau": return Rgb(0x00, 0x1F, 0x3F);
            case "blau" or "blue": return Rgb(0, 0x70, 0xC0);
            case "red" or "rot": return Rgb(0xC0, 0, 0);
            case "grün" or "green" or "gruen": return Rgb(0, 0x80, 0);
            case "teal" or "petrol": return Rgb(0, 0x80, 0x80);
            case "orange": return Rgb(0xED, 0x7D, 0x31);
            case "violett" or "purple": return Rgb(0x70, 0x30, 0xA0);
            case "gold": return Rgb(0xBF, 0x8F, 0x00);
            default: throw new OfficeToolArgumentException(
                $"fontColor '{raw}' is unknown. Allowed: anthrazit, anthracite, black, white, gray, navy, blue, red, green, teal, orange, purple, gold, automatic, or #RRGGBB.");
        }
    }

    /// <summary>Human wording for readback (BGR long -> name).</summary>
    public static string Format(int color)
    {
        // Both operands are the same int value, so only -16777216 maps to "automatic"; any other
        // negative value falls through to hex wording.
        if (color == -16777216 || color == unchecked((int)0xFF000000))
        {
            return "automatic";
        }

        // Channels are read back low byte first, matching Rgb: #36454F gives 0x4F4536, and masking
        // returns r=0x36, g=0x45, b=0x4F.
        int r = color & 0xFF;
        int g = (color >> 8) & 0xFF;
        int b = (color >> 16) & 0xFF;
        // Only the anthrazit tone gets a name on readback; every other colour, even one from the
        // name table, comes back as #RRGGBB.
        if (Rgb(0x36, 0x45, 0x4F) == color) return "anthrazit";
        return $"#{r:X2}{g:X2}{b:X2}";
    }
}

/// <summary>
/// Shading-colour names accepted by the format tools; anything else falls
/// back to the font-colour vocabulary (<see cref="WordFontColor"/>).
/// </summary>
public static class WordShadingColor
{
    /// <summary>
    /// Resolve a shading name or <c>#RRGGBB</c> to the BGR long.
    /// Names: gray/lightgray, gray50, gelb/yellow, lightBlue, pink, cyan, none,
    /// plus every font-colour name.
    /// </summary>
    public static int Parse(string raw)
    {
        // Shading names are checked before the font vocabulary, so "gray" resolves to light gray
        // 217,217,217 here and not to the font gray 128,128,128.
        string n = raw.Trim().ToLowerInvariant();
        switch (n)
        {
            // Several names clear shading by using the same automatic value as the font
            // "automatic".
            case "none" or "clear" or "off": return -16777216; // wdColorAutomatic clears
            case "gray" or "grey" or "gray25" or "lightgray" or "lightgrey":
                return WordFontColor.Rgb(217, 217, 217);
            case "gray50": return WordFontColor.Rgb(128, 128, 128);
            case "gelb" or "yellow": return WordFontColor.Rgb(255, 255, 0);
            case "lightblue" or "light-blue": return WordFontColor.Rgb(0, 0xB0, 0xF0);
            case "pink" or "rosa": return WordFontColor.Rgb(255, 0, 255);
            case "cyan" or "turquoise" or "lightcyan": return WordFontColor.Rgb(0, 255, 255);
        }

        // The untrimmed raw value is passed on; TryResolve trims it again, and it also covers
        // #RRGGBB input.
        if (WordFontColor.TryResolve(raw, out int rgb))
        {
            return rgb;
        }

        throw new OfficeToolArgumentException(
            $"shading '{raw}' is unknown. Use #RRGGBB or names: anthrazit, gray, yellow, blue, lightBlue, red, green, pink, navy, none.");
    }
}

/// <summary>
/// InlineShape.Type labels for selection/readback wording.
/// </summary>
public static class WordInlineShapeType
{
    /// <summary>
    /// Type numbers not listed still yield a readable label, for example "shape-type-5", instead of
    /// an error.
    /// </summary>
    public static string Label(int type) => type switch
    {
        3 => "picture",
        4 => "linkedPicture",
        6 => "horizontalLine",
        7 => "pictureHorizontalLine",
        8 => "linkedPictureHorizontalLine",
        12 => "chart",
        _ => $"shape-type-{type}",
    };

    /// <summary>Selection quote: the alt text when it names the object, else the type.</summary>
    public static string FindQuote(string alt, int type)
        => string.IsNullOrWhiteSpace(alt) ? Label(type) : alt.Trim();
}

/// <summary>
/// Shared plumbing for the native-format tools: reading property bags from
/// a tool call, applying them to COM objects, and reporting direct-formatting
/// deviations from the style.
/// </summary>
internal static class WordFormatFacts
{
    public const string ToggleLegend = "(Word toggles: -1=on, 0=off, mixed=not uniform over the range)";

    private const int SummaryEntries = 4;

    /// <summary>
    /// A missing key yields an empty bag, so applying nothing is valid; a present key that is not a
    /// JSON object is an error.
    /// </summary>
    public static List<KeyValuePair<string, JsonElement>> Bag(OfficeToolCall call, string key)
    {
        List<KeyValuePair<string, JsonElement>> bag = [];
        if (!call.TryGetProperty(key, out JsonElement element))
        {
            return bag;
        }

        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new OfficeToolArgumentException(
                $"{key} must be an object of Word {key} properties, e.g. {key}={{\"{(key == "font" ? "strikeThrough" : "outlineLevel")}\": {(key == "font" ? "true" : "2")}}} — got {element.ValueKind}.");
        }

        foreach (JsonProperty prop in element.EnumerateObject())
        {
            bag.Add(new KeyValuePair<string, JsonElement>(prop.Name, prop.Value));
        }

        return bag;
    }

    public static List<string> Apply(object target, IReadOnlyList<KeyValuePair<string, JsonElement>> bag, string label)
    {
        List<string> applied = [];
        // Properties are set in the order the request listed them, and one failing Set stops the
        // rest, because nothing here catches it.
        foreach (KeyValuePair<string, JsonElement> entry in bag)
        {
            string done = ComMembers.Set(target, entry.Key, entry.Value, label);
            applied.AddRange(ComMembers.Echoes(done, entry.Value, label));
        }

        return applied;
    }

    /// <summary>
    /// Direct-formatting deviations of a range's font and paragraph format
    /// from its style. Empty when there are none.
    /// </summary>
    public static List<string> Deviations(dynamic range)
    {
        dynamic style;
        // Reading Style can throw for a range spanning several styles; this returns one
        // explanatory entry instead of failing the readback.
        try { style = range.Style; } catch (Exception) { return ["unavailable — range spans more than one style"]; }

        List<string> all = [];
        // Each half is guarded separately, so a font comparison that throws still lets paragraph
        // deviations be reported.
        all.AddRange(_deviations(() => range.Font, () => style.Font));
        all.AddRange(_deviations(() => range.ParagraphFormat, () => style.ParagraphFormat));
        return all;
    }

    /// <summary>
    /// Compact character-deviation summary for paragraph readback:
    /// "-" when the font matches the style, "mixed" when the style
    /// cannot be read.
    /// </summary>
    public static string CharacterSummary(dynamic range)
    {
        dynamic style;
        try { style = range.Style; } catch (Exception) { return "mixed"; }
        List<string> devs = _deviations(() => range.Font, () => style.Font);
        if (devs.Count == 0)
        {
            return "-";
        }

        // Output is capped at four entries; six deviations print four and then ",+2 more".
        return devs.Count <= SummaryEntries ? string.Join(",", devs) : string.Join(",", devs.Take(SummaryEntries)) + $",+{devs.Count - SummaryEntries} more";
    }

    /// <summary>
    /// The getters are passed as delegates so that property access on the COM objects happens
    /// inside the try; any failure reads as "no deviations".
    /// </summary>
    private static List<string> _deviations(Func<object> actual, Func<object> baseline)
    {
        try
        {
            return ComMembers.Deviations(actual(), baseline());
        }
        catch (Exception)
        {
            return [];
        }
    }
}

/// <summary>
/// Header/footer vocabulary shared by the native header/footer tools — one
/// spelling set and one Resolve so the tools cannot drift on it.
/// </summary>
internal static class WordHeaderFooterKind
{
    public const string Header = "header";
    public const string Footer = "footer";
    public const string FirstPageHeader = "firstPageHeader";
    public const string FirstPageFooter = "firstPageFooter";
    public const string EvenPageHeader = "evenPageHeader";
    public const string EvenPageFooter = "evenPageFooter";

    /// <summary>Every kind spelling, in declaration order (validators/params metadata).</summary>
    public static readonly string[] All = { Header, Footer, FirstPageHeader, FirstPageFooter, EvenPageHeader, EvenPageFooter };

    public readonly struct Resolved
    {
        public Resolved(string kind, int hfIndex, bool isFooter)
        {
            Kind = kind;
            HfIndex = hfIndex;
            IsFooter = isFooter;
        }

        /// <summary>The agent-facing (camelCase) kind spelling.</summary>
        public string Kind { get; }

        /// <summary>Word's COM index (primary=1, firstPage=2, evenPages=3).</summary>
        public int HfIndex { get; }

        public bool IsFooter { get; }
    }

    /// <summary>
    /// Maps any of the six kind spellings (case-insensitive) to its COM
    /// index. Throws OfficeToolArgumentException on anything else.
    /// </summary>
    public static Resolved Resolve(string kind)
    {
        if (string.IsNullOrWhiteSpace(kind))
        {
            throw new OfficeToolArgumentException("kind is required. Allowed: " + string.Join(", ", All) + ".");
        }

        // Input is lowercased before matching, so "header" and "footer" match their constants
        // directly, while the camelCase kinds need their lowercase spellings as case labels.
        switch (kind.Trim().ToLowerInvariant())
        {
            // The returned Kind is always the canonical camelCase spelling, whatever casing the
            // caller sent.
            case Header: return new Resolved(Header, 1, false);
            case Footer: return new Resolved(Footer, 1, true);
            case "firstpageheader": return new Resolved(FirstPageHeader, 2, false);
            case "firstpagefooter": return new Resolved(FirstPageFooter, 2, true);
            case "evenpageheader": return new Resolved(EvenPageHeader, 3, false);
            case "evenpagefooter": return new Resolved(EvenPageFooter, 3, true);
            default:
                throw new OfficeToolArgumentException($"kind '{kind}' is unknown. Allowed: " + string.Join(", ", All) + ".");
        }
    }
}
