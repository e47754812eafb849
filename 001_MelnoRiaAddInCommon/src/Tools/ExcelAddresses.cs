namespace MelnoRia.AddIn.Common.Tools;

/// <summary>A1-style Excel addresses: the sheet part of "Sheet!A1:C3" and cell names.</summary>
internal static class ExcelAddresses
{
    /// <summary>
    /// "Sheet1!A1:C3" gives sheet "Sheet1" and range "A1:C3"; "'My Sheet'!B2" gives "My Sheet"
    /// (quotes removed, doubled quotes undone). False when there is no sheet part.
    /// </summary>
    public static bool TrySplit(string address, out string sheet, out string range)
    {
        sheet = "";
        range = "";
        string text = (address ?? "").Trim();
        // The last '!' separates, so a quoted sheet name that holds '!' stays whole.
        int bang = text.LastIndexOf('!');
        if (bang <= 0) return false;
        string name = text.Substring(0, bang).Trim();
        if (name.Length >= 2 && name[0] == '\'' && name[name.Length - 1] == '\'')
            name = name.Substring(1, name.Length - 2).Replace("''", "'");
        if (name.Length == 0) return false;
        sheet = name;
        range = text.Substring(bang + 1).Trim();
        return true;
    }

    /// <summary>1-based column and row to a cell name: (28, 5) gives "AB5".</summary>
    public static string ToA1(int column, int row)
        => SheetStructure._colLetters(column) + row;
}
