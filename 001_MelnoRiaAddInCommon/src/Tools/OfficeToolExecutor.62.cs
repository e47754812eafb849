/*
 * Finds a PivotTable by name across a workbook's worksheets through late-bound COM calls,
 * comparing names case-insensitively and returning the first match in sheet order.
 */
using System;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static object _excelRequirePivot(object wb, string name)
        {
            int ptc = (int)((dynamic)wb).Worksheets.Count;
            // Excel collections are 1-based, so indexing runs from 1 through Count inclusive.
            for (int i = 1; i <= ptc; i++)
            {
                dynamic ws = ((dynamic)wb).Worksheets.Item(i);
                int pc = 0;
                // A sheet whose PivotTables call throws is skipped instead of ending the search.
                try { pc = (int)ws.PivotTables().Count; } catch { continue; }
                for (int j = 1; j <= pc; j++)
                {
                    dynamic pt = ws.PivotTables(j);
                    if (string.Equals(Convert.ToString(pt.Name), name, StringComparison.OrdinalIgnoreCase))
                        return pt;
                }
            }
            // Reached only when no sheet holds a matching name.
            throw new OfficeToolArgumentException("PivotTable '" + name + "' not found.");
        }
    }
}
