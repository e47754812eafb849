/*
 * Reads a Word table into a grid of strings and exports it as a CSV or XLSX file, returned as an
 * artifact of the tool result. The export reads the whole grid, then passes it to the writer
 * chosen by format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// Table reading and export.
    /// </summary>
    internal static partial class WordStructureTools
    {
        private static OfficeToolExecutionResult _tableExport(OfficeToolCall call, dynamic table, int tableIndex)
        {
            if (call.Preview) throw new OfficeToolArgumentException("preview has no meaning for an export — it reads the table and changes nothing.");
            // A missing format becomes an empty string, and format is trimmed and lower-cased, so
            // " XLSX " passes as "xlsx" while an empty value is rejected below.
            string format = (call.GetString("format") ?? "").Trim().ToLowerInvariant();
            var rows = _readTableRows(table);
            if (format != "csv" && format != "xlsx") throw new OfficeToolArgumentException("format must be csv or xlsx.");
            // The file name comes from the table index, so table 3 gives "table-3.csv".
            string path = format == "csv"
                ? OfficeFileExport.WriteCsv(rows, "table-" + tableIndex + ".csv")
                : OfficeFileExport.WriteXlsx(rows, "table-" + tableIndex + ".xlsx");
            return OfficeFileExport.OkWithArtifact(path,
                "exported=1 format=" + format + " table=" + tableIndex + " name=" + Path.GetFileName(path));
        }

        // Table → a row/column grid of strings.
        private static List<List<string>> _readTableRows(dynamic table)
        {
            int rowCount = (int)table.Rows.Count;
            int colCount = (int)table.Columns.Count;
            var grid = new List<List<string>>();
            // Row and cell positions are 1-based here, so both loops run from 1 to the count
            // inclusive.
            for (int r = 1; r <= rowCount; r++)
            {
                var row = new List<string>();
                for (int c = 1; c <= colCount; c++)
                {
                    // A cell that throws on read becomes "", so every row keeps colCount entries
                    // and columns stay aligned.
                    try { row.Add(WordTargets.ReadText(table.Cell(r, c).Range)); }
                    catch { row.Add(""); }
                }
                grid.Add(row);
            }
            return grid;
        }
    }
}
