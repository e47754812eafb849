/*
 * Handles a PowerPoint table tool call on the slide picked by "index", choosing a branch by
 * action: get reads a table, create adds one, delete removes one, and update writes cells. Create
 * places the table through the canvas-place resolver, applies an optional width and height, then
 * fills it from the "values" matrix. The other actions look up an existing shape by "shapeIndex".
 * Every writing branch returns a preview message before it changes the presentation. Update writes
 * either a whole matrix from the top-left cell or a single cell given by row, column and text.
 */
using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        // ================================================================
        //  OfficeToolExecutor
        //  PowerPoint table
        // ================================================================

        private static OfficeToolExecutionResult _powerpointTable(OfficeToolCall call, dynamic app, dynamic pres)
        {
            call.RequireAction("get", "create", "update", "delete");
            call.ValidateProperties("index", "shapeIndex", "rows", "cols", "values",
                "row", "column", "text", "position", "placeholder", "left", "top", "width", "height");
            int slideIdx = call.RequireInt("index");
            // The index goes straight into the Slides collection, which is 1-based in PowerPoint,
            // so slide 1 is the first slide.
            dynamic slide = pres.Slides[slideIdx];

            if (call.Action == "create")
            {
                int rows = call.RequireInt("rows");
                int cols = call.RequireInt("cols");
                var (canvasLeft, canvasTop, placeName) = _powerpointResolveCanvasPlace((object)slide, call);
                float width = 600;
                float height = -1; // auto
                double dw, dh;
                if (call.TryGetDouble("width", out dw)) width = (float)dw;
                if (call.TryGetDouble("height", out dh)) height = (float)dh;

                // The placement and the size have already been resolved at this point, so bad
                // placement or size arguments are reported even in preview mode, but no shape is
                // added.
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview($"would create table {rows}x{cols} on slide={slideIdx} place={placeName}");

                dynamic tblShape = slide.Shapes.AddTable(rows, cols, canvasLeft, canvasTop, width, height);
                // The matrix is clipped to the new table: extra rows or columns are dropped
                // silently, and short rows fill only their own cells. For example, a 3-row matrix
                // on a 2x2 table writes only its first two rows.
                var values = call.GetStringMatrix("values");
                if (values.Count > 0)
                {
                    for (int r = 0; r < values.Count && r < rows; r++)
                        for (int c = 0; c < values[r].Count && c < cols; c++)
                            tblShape.Table.Cell(r + 1, c + 1).Shape.TextFrame.TextRange.Text = values[r][c];
                }
                // The message reports the new shape's name rather than its index in Shapes.
                return OfficeToolExecutionResult.Ok(string.Format("tableCreated slide={0} shape={1} ", slideIdx, Convert.ToString(tblShape.Name)) +
                    $"size={rows}x{cols} place={placeName}");
            }

            int shapeIndex = call.RequireInt("shapeIndex");
            dynamic pwrShape = slide.Shapes[shapeIndex];

            if (call.Action == "get")
            {
                // The output is a header line followed by one tab-separated line for each row,
                // read through 1-based cell indices.
                int rows = (int)pwrShape.Table.Rows.Count;
                int cols = (int)pwrShape.Table.Columns.Count;
                var lines = new List<string>();
                lines.Add($"slide={slideIdx} shape={shapeIndex} table={rows}x{cols}");
                for (int r = 1; r <= rows; r++)
                {
                    var cells = new List<string>();
                    for (int c = 1; c <= cols; c++)
                    {
                        // Null cell text becomes empty. Carriage returns inside a cell become
                        // spaces so each row stays on one line, for example "a\rb" becomes "a b".
                        string cell = (string)(Convert.ToString(pwrShape.Table.Cell(r, c).Shape.TextFrame.TextRange.Text) ?? "");
                        cells.Add(cell.Replace("\r", " ").Trim());
                    }
                    lines.Add(string.Join("\t", cells));
                }
                return OfficeToolExecutionResult.Ok(string.Join("\n", lines));
            }

            if (call.Action == "delete")
            {
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview($"would delete table shape={shapeIndex} on slide={slideIdx}");
                pwrShape.Delete();
                return OfficeToolExecutionResult.Ok($"tableDeleted slide={slideIdx} shape={shapeIndex}");
            }

            // update: cell update or batch values
            var updateValues = call.GetStringMatrix("values");
            if (updateValues.Count > 0)
            {
                // The matrix is not clipped to the table's size: one that does not fit is refused
                // before any cell is written. Entry [0][0] goes to cell (1,1).
                int tableRows = (int)pwrShape.Table.Rows.Count, tableCols = (int)pwrShape.Table.Columns.Count;
                // Rows shorter than the table are accepted and leave the remaining cells
                // unchanged. A row longer than the table is refused: a 3-column row on a 2x2 table
                // fails.
                if (updateValues.Count > tableRows || updateValues.Exists(r => r.Count > tableCols))
                    throw new OfficeToolArgumentException($"values do not fit the {tableRows}x{tableCols} table.");
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview($"would update table slide={slideIdx} shape={shapeIndex}");
                for (int r = 0; r < updateValues.Count; r++)
                    for (int c = 0; c < updateValues[r].Count; c++)
                        pwrShape.Table.Cell(r + 1, c + 1).Shape.TextFrame.TextRange.Text = updateValues[r][c];
                return OfficeToolExecutionResult.Ok($"tableUpdated slide={slideIdx} shape={shapeIndex}");
            }

            // This single-cell path runs only when no "values" matrix is given. The row and column
            // are 1-based and are passed through without a range check here.
            int row = call.RequireInt("row");
            int col = call.RequireInt("column");
            string text = call.RequireString("text");
            if (call.Preview)
                return OfficeToolExecutionResult.Preview($"would set slide={slideIdx} shape={shapeIndex} r{row}c{col}");
            pwrShape.Table.Cell(row, col).Shape.TextFrame.TextRange.Text = text;
            return OfficeToolExecutionResult.Ok($"tableCellUpdated slide={slideIdx} shape={shapeIndex} r{row}c{col}");
        }
    }
}
