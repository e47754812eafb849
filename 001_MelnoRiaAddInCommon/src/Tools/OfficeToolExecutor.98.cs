/*
 * Classifies a range's four outer borders into one of five labels, reading each side's line style
 * through late-bound calls.
 */
using System;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        // =====================================================
        // セル罫線の囲み/下線/なし/カスタム 判定ロジック
        // =====================================================

        private static string _describeBorder(dynamic range)
        {
            try
            {
                dynamic borders = range.Borders;
                // A line style of zero counts as no line; any other value counts as drawn. Word's
                // sides: -1 top, -2 left, -3 bottom, -4 right.
                bool left   = Convert.ToInt32(borders.Item(-2).LineStyle) != 0;
                bool top    = Convert.ToInt32(borders.Item(-1).LineStyle) != 0;
                bool bottom = Convert.ToInt32(borders.Item(-3).LineStyle) != 0;
                bool right  = Convert.ToInt32(borders.Item(-4).LineStyle) != 0;

                // The checks run from most specific to least. For example, top and bottom drawn
                // with left and right empty matches none of the three patterns and falls through
                // to custom.
                if (left && top && right && bottom) return "box";
                if (bottom && !left && !top && !right) return "bottom";
                if (!left && !top && !right && !bottom) return "none";
                return "custom";
            }
            catch (Exception)
            {
                // Any exception while reading a border or converting its line style gives this
                // label instead of propagating.
                return "mixed";
            }
        }
    }
}
