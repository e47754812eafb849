/*
 * Applies font settings from a tool call to a Word table through late-bound objects. Options
 * prefixed with "header" go to the first row, and unprefixed options go to a chosen cell, row,
 * column or the whole table. Each entry point returns early unless the call has at least one of
 * its four keys, then hands off to a shared writer.
 */
using System;
using System.Linq;
using System.Text;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        private static void _applyHeaderFont(dynamic table, OfficeToolCall call)
        {
            if (!call.HasProperty("headerFontName") && !call.HasProperty("headerFontSize") && !call.HasProperty("headerFontColor") && !call.HasProperty("headerBold"))
            {
                return;
            }

            // A table with no rows has no row 1, so the header step is skipped instead of calling
            // Item(1).
            if ((int)(dynamic)table.Rows.Count < 1)
            {
                return;
            }

            _writeFont(table.Rows.Item(1).Range.Font, call, "header");
        }

        private static void _applyScopedFont(dynamic table, OfficeToolCall call, int scopeRow, int scopeColumn)
        {
            if (!call.HasProperty("fontName") && !call.HasProperty("fontSize") && !call.HasProperty("fontColor") && !call.HasProperty("bold"))
            {
                return;
            }

            int totalRows = (int)(dynamic)table.Rows.Count;
            int totalColumns = (int)(dynamic)table.Columns.Count;
            // A scope value of zero or less means every row or column. For example, scopeRow 2 and
            // scopeColumn 0 on a 3x4 table write cells (2,1) through (2,4).
            int startRow = scopeRow > 0 ? scopeRow : 1;
            int endRow = scopeRow > 0 ? scopeRow : totalRows;
            int startColumn = scopeColumn > 0 ? scopeColumn : 1;
            int endColumn = scopeColumn > 0 ? scopeColumn : totalColumns;
            for (int row = startRow; row <= endRow; row++)
            {
                for (int column = startColumn; column <= endColumn; column++)
                {
                    _writeFont(table.Cell(row, column).Range.Font, call, string.Empty);
                }
            }
        }

        private static void _writeFont(dynamic font, OfficeToolCall call, string prefix)
        {
            // With prefix "header" the key becomes "headerFontName". An empty prefix uses the
            // plain lowerCamel key, and each attribute is set only when the call supplies it.
            string fontName = call.GetString(prefix.Length == 0 ? "fontName" : prefix + "FontName");
            if (!string.IsNullOrWhiteSpace(fontName))
            {
                font.Name = fontName;
            }

            double fontSize;
            if (call.TryGetDouble(prefix.Length == 0 ? "fontSize" : prefix + "FontSize", out fontSize))
            {
                font.Size = fontSize;
            }

            string fontColor = call.GetString(prefix.Length == 0 ? "fontColor" : prefix + "FontColor");
            if (!string.IsNullOrWhiteSpace(fontColor))
            {
                font.Color = WordFontColor.Parse(fontColor);
            }

            string boldKey = prefix.Length == 0 ? "bold" : prefix + "Bold";
            bool bold;
            if (call.TryGetBool(boldKey, out bold))
            {
                // Bold is written as the integer 1 or 0 rather than as a bool.
                font.Bold = bold ? 1 : 0;
            }
        }
    }
}
