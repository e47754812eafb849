namespace MelnoRia.AddIn.Common.Tools;

/// <summary>The rules excel_format applies after its named properties are written.</summary>
internal static class ExcelFormatContract
{
    /// <summary>
    /// Rows are refitted when wrapping now shapes them, unless the call gave rowHeight: an
    /// explicit height is what the user asked for, and a refit would overwrite it.
    /// </summary>
    public static bool ShouldAutofitRows(bool wrapApplied, bool rowHeightGiven)
        => wrapApplied && !rowHeightGiven;
}
