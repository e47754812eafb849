/*
 * Replaces one target (a paragraph, table, selection or the whole document) with a new Word table
 * built from a string matrix, then reports the result. Rows come from the call or from an inbound
 * file table, and the widest row sets the column count. A target inside an existing table is
 * widened to that table; any other target is checked against nested insertion. A preview returns
 * before anything changes; otherwise the source range is deleted, the table is added at the point
 * left behind, cells are filled and formatted, and leftover paragraphs are listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// Word-specific tool logic: table creation and targeting.
    /// </summary>
    internal static partial class WordStructureTools
    {
        private static OfficeToolExecutionResult _tableCreate(
            OfficeToolCall call, dynamic doc, dynamic selection)
        {
            // Rows either arrive as arguments or are lifted out of an inbound file table
            // (the file-export bridge).
            var rows = OfficeFileExport.HasInbound(call) && !call.HasProperty("rows")
                ? OfficeFileExport.ReadTable(OfficeFileExport.ResolveInbound(call))
                : call.RequireStringMatrix("rows");
            // Rows of 2 and 3 cells give 3 columns; shorter rows leave their trailing cells empty.
            // No rows, or only empty rows, leave 0 and throw.
            int columns = 0;
            foreach (var row in rows)
                columns = Math.Max(columns, row.Count);
            if (columns < 1)
                throw new OfficeToolArgumentException("rows needs at least one cell per row.");

            // Resolve the target (paragraph/table/selection/whole) before building anything:
            // its range is removed and the new table goes in at the point it leaves behind.
            var target = _tableTargetOrSelection(call);
            // Deletion is tied to a single replaced range, so a multi-target request is refused up
            // front.
            if (target.ExpectsAll)
                throw new OfficeToolArgumentException(
                    "expect=all is not available here: this call removes what it replaces, so it "
                    + "acts on one target. Address it with find= and occurrence=, or ref=.");
            // A target that sits inside an existing table is widened to that whole table,
            // which the new table then replaces.
            var inTable = target.Kind == "t" && !target.IsCell;
            dynamic source = ((List<object>)WordTargets.Resolve(
                doc, selection, target, _label(call), "p", "t", "selection", "whole"))[0];
            if (!inTable && target.Kind != "whole")
            {
                // A positive index means the source starts inside that table, so the whole table
                // becomes the source and the target is rewritten so reports name it.
                int idx = WordTableSpans.Build(doc).TableIndexAt((int)source.Start);
                if (idx > 0)
                {
                    source = doc.Tables.Item(idx).Range;
                    inTable = true;
                    target = OfficeToolTarget.FromTableIndex(idx, 0, 0);
                }
                else
                    _rejectNestedTableInsert(doc, source);
            }

            // The preview exits before any deletion, leaving the document untouched.
            if (call.Preview)
                return OfficeToolExecutionResult.Preview(
                    string.Format("would create table {0}x{1} in place of {2} ",
                                  rows.Count, columns, target.Describe())
                    + "(the source is removed by the same call)");

            // Deleting can move the insertion point, so the nested-table check runs again on the
            // new point when no table was replaced.
            dynamic insertAt = _deleteRangeKeepPoint(doc, source);
            if (!inTable)
                _rejectNestedTableInsert(doc, insertAt);
            // Word tables are 1-based, hence r + 1 and c + 1 when filling cells.
            dynamic table = doc.Tables.Add(insertAt, rows.Count, columns, 1, 1);
            for (int r = 0; r < rows.Count; r++)
                for (int c = 0; c < rows[r].Count; c++)
                    _setCellText(table, r + 1, c + 1, rows[r][c]);
            bool hasHeader;
            if (call.TryGetBool("hasHeader", out hasHeader) && hasHeader)
                table.Rows.Item(1).HeadingFormat = -1;
            _applyTableFormatting(table, call);

            var outcome = new List<string>
            {
                string.Format("tableCreated {0} size={1}x{2} ",
                              WordTargets.TableAnchor(doc, _tableIndex(doc, table)), rows.Count, columns)
                + "replaced " + target.Describe(),
            };
            // Each returned line names a body paragraph that still repeats table content, so the
            // caller can delete it by ref.
            List<string> leftover = _leftoverLines(doc, table, 10);
            outcome.Add(string.Format("leftover={0}", leftover.Count)
                        + (leftover.Count == 0
                            ? " (no body paragraph repeats the table content)"
                            : " body paragraph(s) still carry table content — delete these refs:"));
            outcome.AddRange(leftover);
            return OfficeToolExecutionResult.Ok(string.Join("\n", outcome));
        }
    }
}
