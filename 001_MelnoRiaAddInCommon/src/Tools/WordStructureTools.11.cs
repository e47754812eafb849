/*
 * Provides helpers for formatting Word tables and reading tool arguments. One sets paragraph
 * alignment on a single cell, a whole row, a whole column or the entire table, chosen by which
 * 1-based indices are positive. The other turns an "autofit" argument, given as a bool or a
 * keyword, into an integer behavior code. The two share no state.
 */
using System;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        /// <summary>
        /// A non-positive index means "all": (2, 0) aligns every cell in row 2, and (0, 0) aligns
        /// the whole table range.
        /// </summary>
        private static void _applyAlignment(dynamic table, int row, int column, int alignment)
        {
            if (row > 0 && column > 0)
            {
                table.Cell(row, column).Range.ParagraphFormat.Alignment = alignment;
                return;
            }

            if (row > 0)
            {
                for (var c = 1; c <= (int)table.Columns.Count; c++)
                {
                    table.Cell(row, c).Range.ParagraphFormat.Alignment = alignment;
                }

                return;
            }

            if (column > 0)
            {
                for (var r = 1; r <= (int)table.Rows.Count; r++)
                {
                    table.Cell(r, column).Range.ParagraphFormat.Alignment = alignment;
                }

                return;
            }

            table.Range.ParagraphFormat.Alignment = alignment;
        }

        /// <summary>
        /// Returns false only when autofit is absent or blank, leaving behavior at 1. The bool form
        /// is tried first, so a real bool never reaches the keyword switch.
        /// </summary>
        private static bool _tryResolveAutofit(OfficeToolCall call, out int behavior)
        {
            behavior = 1;
            bool explicitBool;
            if (call.TryGetBool("autofit", out explicitBool))
            {
                behavior = explicitBool ? 1 : 0;
                return true;
            }

            var autofit = call.GetString("autofit");
            if (string.IsNullOrWhiteSpace(autofit))
            {
                return false;
            }

            // Keywords ignore case, so "Window" gives 2. Both "fixed" and "false" give 0, and
            // unknown text throws instead of returning false.
            switch (autofit.ToLowerInvariant())
            {
                case "content":
                case "true": behavior = 1; break;
                case "window": behavior = 2; break;
                case "fixed":
                case "false": behavior = 0; break;
                default: throw new OfficeToolArgumentException("autofit must be true/false or content|window|fixed");
            }

            return true;
        }
    }
}
