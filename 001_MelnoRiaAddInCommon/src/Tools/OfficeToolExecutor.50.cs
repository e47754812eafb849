/*
 * Static helpers read and adjust Excel ranges and tables through late-bound COM calls. Each one
 * catches COM failures and returns a neutral result (false, DBNull or "mixed") rather than
 * throwing. The fill helpers clear or report cell interior colour, treating -4142 as no fill. A
 * separate check tests a range against every table body on its worksheet.
 */
using System;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static void _excelClearListObjectBodyFill(dynamic listObject)
        {
            try
            {
                dynamic primaryCells = listObject.DataBodyRange;
                // A null body range leaves nothing to reset, and any COM error is swallowed so
                // clearing never interrupts the caller.
                if (primaryCells != null)
                    primaryCells.Interior.ColorIndex = -4142;
            }
            catch
            {
            }
        }

        private static bool _excelFillHitsTableBody(dynamic range)
        {
            dynamic worksheet = range.Worksheet;
            int count = 0;
            try
            {
                count = (int)worksheet.ListObjects.Count;
            }
            catch
            {
                return false;
            }

            // Excel collections are 1-based, so indices run from 1 through Count inclusive.
            for (int index = 1; index <= count; index++)
            {
                dynamic listObject = worksheet.ListObjects.Item(index);
                dynamic primaryCells;
                try
                {
                    primaryCells = listObject.DataBodyRange;
                }
                catch
                {
                    continue;
                }

                if (primaryCells == null)
                {
                    continue;
                }

                try
                {
                    // Intersect yields null when the two ranges share no cells, so any non-null
                    // result means overlap and the scan stops at that first table.
                    dynamic intersection = range.Application.Intersect(range, primaryCells);
                    if (intersection != null)
                    {
                        return true;
                    }
                }
                catch
                {
                    // Non-overlap selections are ordinary; continue to later ListObjects.
                }
            }

            return false;
        }

        private static object _excelReadVariant(Func<object> read)
        {
            try
            {
                // A null result and a failed read both become DBNull, giving callers one value
                // that means unreadable.
                return read() ?? (object)DBNull.Value;
            }
            catch
            {
                return DBNull.Value;
            }
        }

        // Interior.ColorIndex -4142 (xlColorIndexNone) → "none"; otherwise Interior.Color as hex.
        private static string _excelFillHex(dynamic range)
        {
            try
            {
                object idx = range.Interior.ColorIndex;
                // When cells differ, ColorIndex comes back as DBNull, so the none check is skipped
                // and Color is read instead.
                if (!(idx is DBNull) && Convert.ToInt32(idx) == -4142)
                    return "none";
                object cmdColor = range.Interior.Color;
                if (cmdColor is DBNull) return "mixed";
                return ExcelOleColor.ToHex(Convert.ToInt32(cmdColor));
            }
            catch
            {
                return "mixed";
            }
        }

        private static bool _excelRangeHasWrap(dynamic range)
        {
            try
            {
                object wrap = range.WrapText;
                // A value that is not a bool but is non-null, such as DBNull when cells differ,
                // counts as having wrap.
                if (wrap is bool) return (bool)wrap;
                return wrap != null;
            }
            catch
            {
                return false;
            }
        }
    }
}
