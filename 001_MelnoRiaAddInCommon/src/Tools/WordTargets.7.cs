/*
 * Moves a Word range that sits in a table to just before or after its first table, falling back to
 * the input point when no spot outside a table is reached.
 */
using System;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordTargets
    {
        private static object _outsideTable(dynamic point, bool preferAfter)
        {
            if (!IsInsideTable(point)) return point;
            if (Convert.ToInt32(point.Tables.Count) < 1) return point;
            var duplicate = point.Tables.Item(1).Range.Duplicate;
            duplicate.Collapse(!preferAfter ? 1 : 0);
            if (!IsInsideTable(duplicate)) return duplicate;

            // Steps one unit forward or back, depending on preferAfter. A zero result means
            // nothing moved, so the input point is kept.
            int num = Convert.ToInt32(duplicate.Move(1, preferAfter ? 1 : -1));
            duplicate.Collapse(!preferAfter ? 1 : 0);
            if (num != 0 && !IsInsideTable(duplicate))
            {
                return duplicate;
            }

            return point;
        }
    }
}
