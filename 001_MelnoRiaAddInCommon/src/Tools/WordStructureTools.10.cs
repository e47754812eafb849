/*
 * Sets a background shading color on a Word table through late-bound dynamic calls, on a single
 * cell, one row, one column or the whole table.
 */
using System.Windows.Forms;
using MelnoRia.Core;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {

        #region 叠加填充色方法
        /// <summary>
        /// 设置填充色：行列都指定时为单元格，只指定行时为整行，只指定列时为整列，都未指定时为整个表格
        /// </summary>
        private static void _applyShading(dynamic table, int row, int column, int color)
        {
            // Row and column are 1-based, and zero or negative means "not given": row 2 with
            // column 0 shades all of row 2.
            if (row > 0 && column > 0)
            {
                table.Cell(row, column).Shading.BackgroundPatternColor = color;
            }
            else if (row > 0)
            {
                table.Rows[row].Shading.BackgroundPatternColor = color;
            }
            else if (column > 0)
            {
                table.Columns[column].Shading.BackgroundPatternColor = color;
            }
            else
            {
                table.Shading.BackgroundPatternColor = color;
            }
        }
        #endregion
    }
}
