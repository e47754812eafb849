/*
 * Handles one Word table tool call by checking its action and property names, then branching on
 * the action. The list and create actions need no existing table. Every other action resolves the
 * target table, refuses it if it survives only as a tracked deletion, and takes its index for
 * reporting. An update runs the first matching operation in a fixed order: rows, convertToText,
 * insertRow, insertColumn, deleteRow, deleteColumn, merge, and otherwise setting one cell's text.
 * Each mutating branch checks call.Preview and returns a description before it touches the
 * document.
 */
using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        private static OfficeToolExecutionResult _table(OfficeToolCall call, dynamic doc, dynamic selection)
        {
            call.RequireAction("list", "get", "create", "update", "apply", "delete", "export");
            _rejectRemovedTableProperties(call);
            call.ValidateProperties("index", "rows", "hasHeader",
                "row", "column", "rowTo", "columnTo", "text",
                "insertRow", "insertColumn", "deleteRow", "deleteColumn", "merge",
                "split", "convertToText", "separator",
                "styleName", "borders", "shading", "headerShading", "preferredWidth", "autofit",
                "repeatHeader", "alignment", "columnAlignment",
                "headerFontName", "headerFontSize", "headerFontColor", "headerBold",
                "fontName", "fontSize", "fontColor", "bold",
                "fileId", "format");

            if (call.Action == "list")
            {
                dynamic revisionMap = WordRevisionMap.Read(doc);
                dynamic liveIndexes = WordTargets.LiveTableIndexes(doc, revisionMap);
                // Tables that remain only as Track Changes deletions are the raw count minus the
                // live ones. For example, 5 raw tables with 3 live gives revisionDeletedTables=2.
                int revDeleted = (int)doc.Tables.Count - liveIndexes.Count;
                var result = new List<string>();
                result.Add($"tables={liveIndexes.Count}");
                if (revDeleted > 0)
                    result.Add($"revisionDeletedTables={revDeleted} " +
                               "(Track Changes deletion — hidden in Final view, not live. Do not delete or convert them.)");
                // Output is capped by MaxResults. Each line gets the raw table index plus its
                // 1-based position among live tables, so with live indexes [1,3,4] the second line
                // describes raw table 3.
                for (int i = 0; i < liveIndexes.Count && i < call.MaxResults; i += 1)
                {
                    result.Add(WordTargets.TableListLine(doc, liveIndexes[i], i + 1));
                }
                return OfficeToolExecutionResult.Ok(string.Join("\n", result));
            }

            // Create is handled here because it has no existing table to resolve.
            if (call.Action == "create")
            {
                return _tableCreate(call, doc, selection);
            }

            var table = _requireTableTarget(call);
            dynamic word = WordTargets.RequireTable(doc, table);
            // This runs before any read or write, so every later branch sees only a live table.
            WordRevisionMap.RejectIfDeleted(word.Range);
            // This index, not the position in the list output, is what later messages report as
            // t{index}.
            int index = _tableIndex(doc, word);

            if (call.Action == "export")
            {
                return _tableExport(call, word, index);
            }

            if (call.Action == "get")
            {
                // When the target names a cell, only that cell's text is returned instead of the
                // whole grid.
                if (table.IsCell)
                {
                    return OfficeToolExecutionResult.Ok(
                        $"t{index} r{table.Row}c{table.Column}: {_cellText(word, table.Row, table.Column)}");
                }
                var lines = new List<string>();
                lines.Add($"{WordTargets.TableAnchor(doc, index)} {(int)word.Rows.Count}x{(int)word.Columns.Count}");
                int totalRows = (int)word.Rows.Count;
                // Each row is read across the table's full column count and joined with tabs, with
                // rows joined by newlines.
                for (int row = 1; row <= totalRows; row += 1)
                {
                    var cells = new List<string>();
                    for (int column = 1; column <= (int)word.Columns.Count; column += 1)
                    {
                        cells.Add(_cellText(word, row, column));
                    }
                    lines.Add(string.Join("\t", cells));
                }
                lines.AddRange(_cellFormatSummary(word));
                return OfficeToolExecutionResult.Ok(string.Join("\n", lines));
            }

            if (call.Action == "delete")
            {
                string anchor = WordTargets.TableAnchor(doc, index);
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview(
                        $"would delete table {anchor}. Prefer word_table action=create in=… rows=… to replace content without delete. Undo recovers a mistaken delete.");
                _deleteObject(word, word.Range);
                return OfficeToolExecutionResult.Ok($"tableDeleted was={anchor}");
            }

            if (call.Action == "apply")
            {
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview($"would format {table.Raw}");
                _applyTableFormatting(word, call, table.Row, table.Column);
                return OfficeToolExecutionResult.Ok($"tableFormatted {WordTargets.TableAnchor(doc, index)}");
            }

            // Each branch below returns, so when several operation properties are present only the
            // first in this order runs.
            if (call.HasProperty("rows"))
                return _tableUpdateRows(call, doc, word, index);

            if (call.TryGetBool("convertToText", out bool convertToText) && convertToText)
            {
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview($"would convert table t{index} to text");
                // Separator defaults to tabs when absent.
                string sep = call.GetEnum("separator", "tabs", "tabs", "commas", "paragraphs");
                // The codes follow Word's table separator values: paragraphs gives 0, tabs gives 1
                // and commas gives 2.
                int sepCode = sep == "paragraphs" ? 0 : (sep == "commas" ? 2 : 1);
                _convertTableToText(word, sepCode);
                return OfficeToolExecutionResult.Ok($"tableConvertedToText wasIndex={index}");
            }

            if (call.HasProperty("insertRow"))
            {
                // Row defaults to the last row. Its value is clamped into the range 1 to the row
                // count, so row=10 in a 4-row table uses row 4 and row=0 uses row 1.
                int row = call.GetInt("row", (int)word.Rows.Count);
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview($"would insert row at {row}");
                dynamic rows = word.Rows;
                dynamic newRow = rows.Item(
                    Math.Max(1, Math.Min(row, (int)word.Rows.Count)));
                // Word's Rows.Add inserts the new row before the row passed in.
                word.Rows.Add(newRow);
                return OfficeToolExecutionResult.Ok($"rowInserted t{index}");
            }
            if (call.HasProperty("insertColumn"))
            {
                // Column defaults to the last column and is clamped like the row above.
                // Columns.Add inserts before the column passed in.
                int column = call.GetInt("column", (int)word.Columns.Count);
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview($"would insert column at {column}");
                dynamic columns = word.Columns;
                dynamic newCol = columns.Item(
                    Math.Max(1, Math.Min(column, (int)word.Columns.Count)));
                word.Columns.Add(newCol);
                return OfficeToolExecutionResult.Ok($"columnInserted t{index}");
            }
            if (call.TryGetBool("deleteRow", out bool deleteRow) && deleteRow)
            {
                // Unlike insertion, deletion has no default position: row must be given.
                int row = call.RequireInt("row");
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview($"would delete row {row}");
                word.Rows.Item(row).Delete();
                return OfficeToolExecutionResult.Ok($"rowDeleted t{index} row={row}");
            }
            if (call.TryGetBool("deleteColumn", out bool deleteColumn) && deleteColumn)
            {
                int column = call.RequireInt("column");
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview($"would delete column {column}");
                word.Columns.Item(column).Delete();
                return OfficeToolExecutionResult.Ok($"columnDeleted t{index} column={column}");
            }
            if (call.TryGetBool("merge", out bool merge) && merge)
            {
                int r1 = call.RequireInt("row");
                int c1 = call.RequireInt("column");
                // RowTo and columnTo default to the start cell, so the range is a single cell when
                // they are omitted.
                int r2 = call.GetInt("rowTo", r1);
                int c2 = call.GetInt("columnTo", c1);
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview($"would merge r{r1}c{c1}-r{r2}c{c2}");
                word.Cell(r1, c1).Merge(word.Cell(r2, c2));
                return OfficeToolExecutionResult.Ok($"cellsMerged t{index}");
            }

            // This fallthrough sets cell text. Coordinates come from the target when it names a
            // cell and from the row and column properties otherwise. Text is always required.
            int row2 = table.IsCell ? table.Row : call.RequireInt("row");
            int column2 = table.IsCell ? table.Column : call.RequireInt("column");
            string text = call.RequireString("text");
            if (call.Preview)
                return OfficeToolExecutionResult.Preview(
                    $"would set t{index} r{row2}c{column2} to '{_shorten(text)}'");
            _setCellText(word, row2, column2, text);
            return OfficeToolExecutionResult.Ok($"cellUpdated {WordTargets.TableAnchor(doc, index)} r{row2}c{column2}");
        }
    }
}
