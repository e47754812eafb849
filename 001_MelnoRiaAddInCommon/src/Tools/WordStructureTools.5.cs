/*
 * Rewrites the text of an existing table's cells from a row matrix, as long as the matrix fits the
 * table's current shape, and supports a preview mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        // ---- table ----

        private static OfficeToolExecutionResult _tableUpdateRows(OfficeToolCall call, dynamic doc, dynamic table, int tableIndex)
        {
            List<List<string>> rows = call.RequireStringMatrix("rows");
            int r = (int)((dynamic)table).Rows.Count;
            int c = (int)((dynamic)table).Columns.Count;
            int newCols = 0;
            foreach (List<string> row in rows) { if (row.Count > newCols) newCols = row.Count; }
            // The row count must match exactly, but rows may be shorter than the table; for
            // example, 3 rows at most 5 wide against a 3x4 table fails.
            if (rows.Count != r || newCols > c)
                throw OfficeToolArgumentException.ForRule(
                    "TABLE_TOOL_FOR_TABULAR",
                    string.Format("rows is {0}x{1} but table is {2}x{3}. ", rows.Count, newCols, r, c) +
                    "To change the shape use action=create with in=\"header…\" rows=… — that replaces the table in one call.");
            // Preview returns before any cell is written.
            if (call.Preview) return OfficeToolExecutionResult.Preview($"would rewrite all cells of t{tableIndex}");
            // Cells past a short row's end keep their text; the indexes are shifted to 1-based.
            for (int i = 0; i < rows.Count; i++)
                for (int j = 0; j < rows[i].Count; j++)
                    _setCellText(table, i + 1, j + 1, rows[i][j]);
            // The size reported is the table's own shape, not the matrix's.
            return OfficeToolExecutionResult.Ok($"tableRowsUpdated {WordTargets.TableAnchor(doc, tableIndex)} size={r}x{c}");
        }
    }
}
