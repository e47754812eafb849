/*
 * Builds a one-line text digest of an Excel worksheet from its used range and object counts. Each
 * COM probe sits in its own try/catch, so a failing probe leaves its default value and the line is
 * still produced.
 */
using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class OfficeDigests
    {
        private static string _excelSheetLine(dynamic sheet)
        {
            string name = _safe(sheet.Name);
            // used range
            string used = "";
            string headerA1 = "";
            string colTypes = "";
            string headerRow = "";
            string fills = "unavailable";
            int listObjects = 0, pivots = 0, charts = 0;
            bool hasFormulas = false;
            // If any step here throws, used becomes "(empty)", but any fields already filled
            // before the throw keep their values.
            try
            {
                var ur = sheet.UsedRange;
                used = Convert.ToString(ur.Address[false, false]) ?? "";
                int nR = (int)ur.Rows.Count; int nC = (int)ur.Columns.Count;
                headerA1 = _excelHeaderRow(ur, nC);
                colTypes = _excelColumnTypes(ur, nR, nC);
                // A single-row range passes an empty list as the second row's kinds.
                headerRow = SheetStructure.HeaderVerdict(_excelRowKinds(ur, 1, nC), nR < 2 ? new List<string>() : _excelRowKinds(ur, 2, nC));
                hasFormulas = _excelHasFormulas(ur);
                // A fill failure is caught on its own, so the fields above are kept.
                try { fills = _excelFillBands(ur, nR, nC); } catch { fills = "unavailable"; }
            }
            catch { used = "(empty)"; }
            try { listObjects = (int)sheet.ListObjects.Count; } catch { }
            // Tries PivotTables as a method call first, then as a property.
            try { pivots = (int)sheet.PivotTables().Count; } catch { try { pivots = (int)sheet.PivotTables.Count; } catch { } }
            try { charts = (int)sheet.ChartObjects().Count; } catch { }
            string sheetInv = SheetStructure.SheetInventoryLine(
                ("listObjects", listObjects, "excel_listObject"),
                ("pivots", pivots, "excel_pivot"),
                ("charts", charts, "excel_chart"));
            return name + " used=" + used
                + " row1=" + headerA1
                + " types=" + colTypes
                + " headerRow=" + headerRow
                + " " + sheetInv
                + " hasFormulas=" + hasFormulas.ToString().ToLowerInvariant()
                + " fills=" + fills;
        }
    }
}
