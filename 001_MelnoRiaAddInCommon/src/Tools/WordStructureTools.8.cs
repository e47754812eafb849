/*
 * Applies optional table-wide and per-cell formatting from a tool call's properties to a Word
 * table through late-bound COM. The target row and column come from the explicit arguments first,
 * then from the call's "row" and "column" properties, with 0 meaning no specific cell. That target
 * is passed to the shading, alignment and scoped-font helpers. Each setting is applied only when
 * its property is present or non-blank.
 */
using System;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// Word 带格式写入工具（本地 COM，无网络请求）
    /// </summary>
    internal static partial class WordStructureTools
    {
        /// <summary>
        /// A positive cellRow or cellColumn overrides the call, so cellRow=2 ignores any "row"
        /// property.
        /// </summary>
        private static void _applyTableFormatting(dynamic table, OfficeToolCall call, int cellRow = 0, int cellColumn = 0)
        {
            // 解析定位行列
            int loc_r = cellRow > 0 ? cellRow : (call.HasProperty("row") ? call.RequireInt("row") : 0);
            int loc_c = cellColumn > 0 ? cellColumn : (call.HasProperty("column") ? call.RequireInt("column") : 0);

            // 表格样式
            string styleName = call.GetString("styleName");
            if (!string.IsNullOrWhiteSpace(styleName))
            {
                // Any failure while setting the style is rethrown as an argument exception that
                // carries the style name.
                try { table.Style = styleName; }
                catch (Exception ex) { throw new OfficeToolArgumentException($"Table style '{styleName}' failed: {ex.Message}"); }
            }

            // 边框总开关
            if (call.TryGetBool("borders", out bool hasBorders))
                table.Borders.Enable = hasBorders ? 1 : 0;

            // 首选宽度
            if (call.TryGetDouble("preferredWidth", out double pw))
            {
                table.PreferredWidthType = 3;
                table.PreferredWidth = pw;
            }

            // Autofit is applied only when the helper resolves a behaviour, and it runs after the
            // preferred width is set.
            if (_tryResolveAutofit(call, out int ab))
                table.AutoFitBehavior(ab);

            // 首行重复
            if (call.TryGetBool("repeatHeader", out bool rh) && rh && (int)table.Rows.Count >= 1)
                table.Rows[1].HeadingFormat = -1;

            // 单元格/区域背景色
            string shading = call.GetString("shading");
            if (!string.IsNullOrWhiteSpace(shading))
                _applyShading(table, loc_r, loc_c, _parseWdColor(shading));

            string headerShading = call.GetString("headerShading");
            // The row-count check skips an empty table, because Word rows start at index 1.
            if (!string.IsNullOrWhiteSpace(headerShading) && (int)table.Rows.Count >= 1)
                table.Rows[1].Shading.BackgroundPatternColor = _parseWdColor(headerShading);

            // per-cell/区域水平对齐
            string alignment = call.GetString("alignment");
            if (!string.IsNullOrWhiteSpace(alignment))
            {
                int cellHorizAlign = _parseParagraphAlignment(alignment);
                _applyAlignment(table, loc_r, loc_c, cellHorizAlign);
            }

            // 列级对齐
            var colAlignments = call.GetStringList("columnAlignment");
            if (colAlignments.Count > 0)
            {
                int colCount = table.Columns.Count;
                // Extra entries are ignored: five alignments on a three-column table set only
                // columns 1 to 3. Each one is applied to every row.
                for (int ci = 0; ci < colAlignments.Count && ci < colCount; ci++)
                {
                    int cellHorizAlign = _parseParagraphAlignment(colAlignments[ci]);
                    for (int ri = 1; ri <= table.Rows.Count; ri++)
                        table.Cell(ri, ci + 1).Range.ParagraphFormat.Alignment = cellHorizAlign;
                }
            }

            // 表头字体与 per-cell/区域字体样式
            _applyHeaderFont(table, call);
            _applyScopedFont(table, call, loc_r, loc_c);
        }
    }
}
