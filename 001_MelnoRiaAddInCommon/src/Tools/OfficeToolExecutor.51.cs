/*
 * Uses late-bound Excel COM calls to find the table overlapping a range and to test whether two
 * ranges hold identical cells, both via Application.Intersect, treating COM failures as no match.
 */
using System;
using System.Text.Json.Nodes;

namespace MelnoRia.AddIn.Common.Tools;

public static partial class OfficeToolExecutor
{
        private static object? _excelListObjectOnRange(object range)
        {
            dynamic app = ((dynamic)range).Application;
            int count;
            // If the worksheet's table count can't be read, the method returns null instead of
            // throwing.
            try { count = (int)((dynamic)((dynamic)((dynamic)range).Worksheet).ListObjects).Count; }
            catch { return null; }
            // Excel collections are 1-based, so the first table whose range overlaps wins.
            for (int i = 1; i <= count; i++)
            {
                object lo = ((dynamic)((dynamic)((dynamic)range).Worksheet).ListObjects).Item(i);
                try
                {
                    dynamic inter = app.Intersect(range, ((dynamic)lo).Range);
                    if (inter != null) return lo;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Returns true when the two ranges cover exactly the same cells.
        /// </summary>
        private static bool _excelRangesCoverSameCells(object a, object b)
        {
            try
            {
                dynamic app = ((dynamic)a).Application;
                object inter = app.Intersect(a, b);
                if (inter == null) return false;
                // Intersection count must equal both sizes: A1:B2 against A1:B3 intersects in 4
                // cells, matching a but not b's 6, so false.
                if ((int)((dynamic)inter).Cells.Count != (int)((dynamic)a).Cells.Count) return false;
                return (int)((dynamic)inter).Cells.Count == (int)((dynamic)b).Cells.Count;
            }
            catch { return false; }
        }
}
