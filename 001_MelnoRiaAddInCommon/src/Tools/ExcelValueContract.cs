namespace MelnoRia.AddIn.Common.Tools;

/// <summary>How text written as a cell value stays the text it was.</summary>
internal static class ExcelValueContract
{
    /// <summary>
    /// Excel reads a value starting with '=', '+', '-' or '@' as a formula and swallows a leading
    /// apostrophe; such text gets the apostrophe prefix, which Excel keeps out of the value.
    /// Any other text is returned unchanged.
    /// </summary>
    public static object LiteralCellText(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        char first = text[0];
        if (first == '=' || first == '+' || first == '-' || first == '@' || first == '\'')
            return "'" + text;
        return text;
    }
}
