/*
 * Builds rows of cells, each holding a text shape, and splits the given width evenly across the
 * columns. Unlike PowerPoint's rows, these have no height.
 */
using System.Linq;

namespace OfficeHost
{
    /// <summary>A table of rows of cells; each cell holds a shape with a text frame. Columns share the width.</summary>
    public sealed class PowerPointTable
    {
        internal PowerPointTable(int rows, int columns, float width)
        {
            for (int r = 0; r < rows; r++)
            {
                var row = Rows.Add(new PowerPointRow());
                for (int c = 0; c < columns; c++)
                    row.Cells.Add(new PowerPointCell());
            }

            for (int c = 0; c < columns; c++)
                Columns.Add(new PowerPointColumn { Width = width / columns });
        }

        public OfficeCollection<PowerPointRow> Rows { get; } = new OfficeCollection<PowerPointRow>();

        public OfficeCollection<PowerPointColumn> Columns { get; } = new OfficeCollection<PowerPointColumn>();

        public PowerPointCell Cell(int row, int column) => Rows[row].Cells[column];

        internal string[][] Texts => Rows.Cast<PowerPointRow>()
            .Select(row => row.Cells.Cast<PowerPointCell>().Select(cell => cell.Shape.TextFrame.TextRange.Text).ToArray()).ToArray();
    }

    public sealed class PowerPointRow
    {
        public OfficeCollection<PowerPointCell> Cells { get; } = new OfficeCollection<PowerPointCell>();
    }

    public sealed class PowerPointColumn
    {
        public float Width { get; set; }
    }

    public sealed class PowerPointCell
    {
        public PowerPointShape Shape { get; } = new PowerPointShape(PowerPointShape.TextBox, "Cell", 0, 0, 0, 0, text: true);
    }
}
