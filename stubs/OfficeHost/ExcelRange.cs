using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace OfficeHost
{
    /// <summary>
    /// A block of a sheet's cells, rows R1..R2 and columns C1..C2 (1-based), as Excel's Range. A read over several
    /// cells answers the one value they share, or DBNull when they differ, as Excel does; a write sets every cell. A range
    /// whose cells were all deleted after it was taken is gone, as in Excel: its EntireRow and EntireColumn then fail.
    /// </summary>
    public sealed class ExcelRange
    {
        public const int MaxRow = 1048576, MaxColumn = 16384;

        private static readonly Regex Part = new Regex(@"^\$?([A-Za-z]{0,3})\$?([0-9]{0,7})$");

        internal readonly int R1, C1, R2, C2;
        private readonly int _deletionsBefore;

        public ExcelRange(ExcelWorksheet worksheet, int r1, int c1, int r2, int c2)
        {
            Worksheet = worksheet;
            _deletionsBefore = worksheet.Deletions.Count;
            R1 = Math.Min(r1, r2);
            C1 = Math.Min(c1, c2);
            R2 = Math.Max(r1, r2);
            C2 = Math.Max(c1, c2);
        }

        /// <summary>"B2", "$A$1:C3", "A:C" (whole columns), "2:4" (whole rows); anything else is refused as Excel refuses it.</summary>
        internal static ExcelRange Parse(ExcelWorksheet sheet, string address)
        {
            var parts = (address ?? "").Trim().Split(':');
            var ends = parts.Select(p => Part.Match(p.Trim())).ToList();
            bool cells = ends.All(m => m.Success && m.Groups[1].Length > 0 && m.Groups[2].Length > 0);
            bool columns = parts.Length == 2 && ends.All(m => m.Success && m.Groups[1].Length > 0 && m.Groups[2].Length == 0);
            bool rows = parts.Length == 2 && ends.All(m => m.Success && m.Groups[1].Length == 0 && m.Groups[2].Length > 0);
            if (parts.Length > 2 || !(cells || columns || rows))
                throw new COMException("Exception from HRESULT: 0x800A03EC (no range '" + address + "')", unchecked((int)0x800A03EC));

            int[] r = ends.Select(m => rows || cells ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0).ToArray();
            int[] c = ends.Select(m => columns || cells ? _column(m.Groups[1].Value) : 0).ToArray();
            var range = rows ? new ExcelRange(sheet, r[0], 1, r[r.Length - 1], MaxColumn)
                : columns ? new ExcelRange(sheet, 1, c[0], MaxRow, c[c.Length - 1])
                : new ExcelRange(sheet, r[0], c[0], r[r.Length - 1], c[c.Length - 1]);
            if (range.R1 < 1 || range.R2 > MaxRow || range.C1 < 1 || range.C2 > MaxColumn)
                throw new COMException("Exception from HRESULT: 0x800A03EC (no range '" + address + "')", unchecked((int)0x800A03EC));
            return range;
        }

        private static int _column(string letters) =>
            letters.ToUpperInvariant().Aggregate(0, (n, letter) => n * 26 + letter - 'A' + 1);

        internal static string Letters(int column)
        {
            string letters = "";
            for (; column > 0; column = (column - 1) / 26)
                letters = (char)('A' + (column - 1) % 26) + letters;
            return letters;
        }

        public ExcelWorksheet Worksheet { get; }

        public ExcelWorksheet Parent => Worksheet;

        public ExcelApplication Application => Worksheet.Application;

        public int Row => R1;

        public int Column => C1;

        public int Count => (R2 - R1 + 1) * (C2 - C1 + 1);

        public ExcelLines Rows => new ExcelLines(this, true);

        public ExcelLines Columns => new ExcelLines(this, false);

        /// <summary>Address is "$A$1:$C$3"; Address[false, false] is "A1:C3".</summary>
        public ExcelIndexed<string> Address => new ExcelIndexed<string>(
            (rowAbsolute, columnAbsolute) => _address(rowAbsolute as bool? ?? true, columnAbsolute as bool? ?? true),
            () => _address(true, true));

        private string _address(bool rowAbsolute, bool columnAbsolute)
        {
            string row(int r) => (rowAbsolute ? "$" : "") + r;
            string column(int c) => (columnAbsolute ? "$" : "") + Letters(c);
            if (C1 == 1 && C2 == MaxColumn)
                return row(R1) + ":" + row(R2);
            if (R1 == 1 && R2 == MaxRow)
                return column(C1) + ":" + column(C2);
            string first = column(C1) + row(R1);
            return R1 == R2 && C1 == C2 ? first : first + ":" + column(C2) + row(R2);
        }

        /// <summary>Cells[row, column] / Item(row, column): one cell counted from this range's top-left cell.</summary>
        [IndexerName("Item")]
        public ExcelRange this[int row, int column] => new ExcelRange(Worksheet, R1 + row - 1, C1 + column - 1, R1 + row - 1, C1 + column - 1);

        public ExcelRange Cells => this;

        public ExcelIndexed<ExcelRange> Resize => new ExcelIndexed<ExcelRange>((rows, columns) => new ExcelRange(Worksheet, R1, C1,
            rows == null ? R2 : R1 + Convert.ToInt32(rows) - 1, columns == null ? C2 : C1 + Convert.ToInt32(columns) - 1));

        public ExcelRange EntireRow => _live(new ExcelRange(Worksheet, R1, 1, R2, MaxColumn));

        public ExcelRange EntireColumn => _live(new ExcelRange(Worksheet, 1, C1, MaxRow, C2));

        public void Insert(object Shift = null, object CopyOrigin = null) => Worksheet.ShiftCells(this, true);

        public void Delete(object Shift = null)
        {
            Worksheet.ShiftCells(this, false);
            Worksheet.Deletions.Add(this);
        }

        private ExcelRange _live(ExcelRange result) => Worksheet.Deletions.Skip(_deletionsBefore).Any(d => d.R1 <= R1 && R2 <= d.R2 && d.C1 <= C1 && C2 <= d.C2)
            ? throw new COMException("Object required", unchecked((int)0x800A01A8))
            : result;

        /// <summary>Puts a copy of the cells on the application's clipboard.</summary>
        public void Copy()
        {
            var copied = new ExcelWorksheet(Worksheet.Parent, Worksheet.Name);
            foreach (var cell in Existing())
                copied.CellMap[(cell.Row, cell.Column)] = cell.CopyTo(copied);
            Application.Clipboard = new ExcelRange(copied, R1, C1, R2, C2);
        }

        /// <summary>
        /// PasteSpecial(xlPasteValues): the clipboard's block from this range's top-left cell takes what the copied cells
        /// read as Value; formulas are dropped, formats stay.
        /// </summary>
        public void PasteSpecial(int Paste)
        {
            if (Paste != -4163)
                throw new NotSupportedException("OfficeHost pastes only values (xlPasteValues).");
            var copied = Application.Clipboard ?? throw new COMException("PasteSpecial method of Range class failed", unchecked((int)0x800A03EC));
            var target = new ExcelRange(Worksheet, R1, C1, R1 + copied.R2 - copied.R1, C1 + copied.C2 - copied.C1);
            foreach (var cell in target.Existing().ToList())
                (cell.Value, cell.Formula) = (null, null);
            foreach (var cell in copied.Existing().Where(c => c.Value != null))
                Cell(R1 + cell.Row - copied.R1, C1 + cell.Column - copied.C1).Value = cell.Value;
        }

        /// <summary>What is stored: a formula reads as its text, since nothing is calculated.</summary>
        public object Value
        {
            get => _read(c => c?.Value);
            set => _enter(value);
        }

        /// <summary>As Value, with dates as their serial numbers, as Excel gives them.</summary>
        public object Value2
        {
            get => _read(c => c?.Value is DateTime date ? date.ToOADate() : c?.Value);
            set => _enter(value);
        }

        /// <summary>A formula's text, or the constant as text ("" for an empty cell).</summary>
        public object Formula
        {
            get => _read(c => c?.Formula ?? Convert.ToString(c?.Value is DateTime date ? date.ToOADate() : c?.Value, CultureInfo.InvariantCulture) ?? "");
            set => _enter(value);
        }

        public object NumberFormat
        {
            get => Common(c => c.NumberFormat);
            set => Each(c => c.NumberFormat = Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public ExcelRangeFont Font => new ExcelRangeFont(this);

        public ExcelInterior Interior => new ExcelInterior(this);

        public ExcelBorders Borders => new ExcelBorders(this);

        public object WrapText
        {
            get => Common(c => c.WrapText);
            set => Each(c => c.WrapText = Convert.ToBoolean(value));
        }

        public object HorizontalAlignment
        {
            get => Common(c => c.HorizontalAlignment);
            set => Each(c => c.HorizontalAlignment = Convert.ToInt32(value));
        }

        public object VerticalAlignment
        {
            get => Common(c => c.VerticalAlignment);
            set => Each(c => c.VerticalAlignment = Convert.ToInt32(value));
        }

        /// <summary>The name of the cells' style; only a style of the workbook can be set.</summary>
        public object Style
        {
            get => Common(c => c.Style);
            set
            {
                string name = Worksheet.Parent.Styles[Convert.ToString(value)].Name;
                Each(c => c.Style = name);
            }
        }

        /// <summary>Characters, as Excel measures column width.</summary>
        public object ColumnWidth
        {
            get => _same(Enumerable.Range(C1, C2 - C1 + 1).Select(Worksheet.ColumnWidth));
            set
            {
                for (int c = C1; c <= C2; c++)
                    Worksheet.Widths[c] = Convert.ToDouble(value);
            }
        }

        /// <summary>Points.</summary>
        public object RowHeight
        {
            get => _same(Enumerable.Range(R1, R2 - R1 + 1).Select(Worksheet.RowHeight));
            set
            {
                for (int r = R1; r <= R2; r++)
                    Worksheet.Heights[r] = Convert.ToDouble(value);
            }
        }

        /// <summary>Points from the sheet's left edge: the widths of the columns before this one.</summary>
        public double Left => Enumerable.Range(1, C1 - 1).Sum(c => Worksheet.ColumnWidth(c)) * ExcelWorksheet.PointsPerCharacter;

        /// <summary>Points from the sheet's top edge: the heights of the rows above this one.</summary>
        public double Top => Enumerable.Range(1, R1 - 1).Sum(r => Worksheet.RowHeight(r));

        /// <summary>The range's sheet becomes active and its top-left cell the active cell.</summary>
        public void Activate()
        {
            Worksheet.Activate();
            Application.ActiveWindow.Selection = this[1, 1];
        }

        /// <summary>The range's sheet becomes active and the range the selection.</summary>
        public void Select()
        {
            Worksheet.Activate();
            Application.ActiveWindow.Selection = this;
        }

        public void BorderAround(object LineStyle = null, object Weight = null, object ColorIndex = null, object Color = null)
        {
            int style = LineStyle == null ? 1 : Convert.ToInt32(LineStyle);
            Each(c =>
            {
                if (c.Column == C1) c.Edges[0] = style;
                if (c.Row == R1) c.Edges[1] = style;
                if (c.Row == R2) c.Edges[2] = style;
                if (c.Column == C2) c.Edges[3] = style;
            });
        }

        public ExcelFormatConditions FormatConditions => new ExcelFormatConditions(this);

        public ExcelValidation Validation => new ExcelValidation(this);

        /// <summary>The comment of the top-left cell, or null.</summary>
        public ExcelComment Comment => Peek(R1, C1)?.Comment;

        public ExcelComment AddComment(object Text = null)
        {
            var cell = Cell(R1, C1);
            if (cell.Comment != null)
                throw new COMException("The cell already has a comment.", unchecked((int)0x800A03EC));
            cell.Comment = new ExcelComment(Worksheet, cell, Convert.ToString(Text) ?? "");
            return cell.Comment;
        }

        /// <summary>
        /// AutoFilter() turns the sheet's filter arrows on here (off when on); AutoFilter(Field, Criteria1) keeps the
        /// criteria for the field (a column of the filter range). Which rows a criteria hides is Excel's work: none are.
        /// </summary>
        public void AutoFilter(object Field = null, object Criteria1 = null, object Operator = null, object Criteria2 = null)
        {
            if (Field == null)
            {
                Worksheet.AutoFilter = Worksheet.AutoFilter == null ? new ExcelAutoFilter(this) : null;
                return;
            }

            var filter = Worksheet.AutoFilter ?? new ExcelAutoFilter(this);
            int field = Convert.ToInt32(Field);
            if (field < 1 || field > filter.Range.C2 - filter.Range.C1 + 1)
                throw new COMException("AutoFilter method of Range class failed", unchecked((int)0x800A03EC));
            filter.Criteria[field] = Convert.ToString(Criteria1);
            Worksheet.AutoFilter = filter;
        }

        /// <summary>SpecialCells(xlCellTypeFormulas): the block that holds the formula cells; none found is an error, as in Excel.</summary>
        public ExcelRange SpecialCells(int Type, object Value = null)
        {
            if (Type != -4123)
                throw new NotSupportedException("OfficeHost finds only formula cells (xlCellTypeFormulas).");
            var found = Existing().Where(c => c.Formula != null).ToList();
            if (found.Count == 0)
                throw new COMException("No cells were found.", unchecked((int)0x800A03EC));
            return new ExcelRange(Worksheet, found.Min(c => c.Row), found.Min(c => c.Column), found.Max(c => c.Row), found.Max(c => c.Column));
        }

        internal ExcelCell Peek(int row, int column) => Worksheet.CellMap.TryGetValue((row, column), out var cell) ? cell : null;

        internal ExcelCell Cell(int row, int column)
        {
            if (!Worksheet.CellMap.TryGetValue((row, column), out var cell))
                Worksheet.CellMap[(row, column)] = cell = new ExcelCell(row, column);
            return cell;
        }

        internal bool Covers(ExcelCell cell) => cell.Row >= R1 && cell.Row <= R2 && cell.Column >= C1 && cell.Column <= C2;

        internal IEnumerable<ExcelCell> Existing() => Worksheet.CellMap.Values.Where(Covers);

        /// <summary>The value every cell of the range has (a cell never written has the defaults), or DBNull when they differ.</summary>
        internal object Common(Func<ExcelCell, object> read)
        {
            var cells = Existing().ToList();
            var values = cells.Select(read);
            if (cells.Count < (long)(R2 - R1 + 1) * (C2 - C1 + 1))
                values = values.Concat(new[] { read(ExcelCell.Blank) });
            return _same(values);
        }

        private static object _same<TValue>(IEnumerable<TValue> values)
        {
            var distinct = values.Distinct().Take(2).ToList();
            return distinct.Count == 1 ? distinct[0] : (object)DBNull.Value;
        }

        internal void Each(Action<ExcelCell> write)
        {
            for (int r = R1; r <= R2; r++)
                for (int c = C1; c <= C2; c++)
                    write(Cell(r, c));
        }

        private object _read(Func<ExcelCell, object> read)
        {
            if (R1 == R2 && C1 == C2)
                return read(Peek(R1, C1));
            var values = (object[,])Array.CreateInstance(typeof(object), new[] { R2 - R1 + 1, C2 - C1 + 1 }, new[] { 1, 1 });
            for (int r = R1; r <= R2; r++)
                for (int c = C1; c <= C2; c++)
                    values[r - R1 + 1, c - C1 + 1] = read(Peek(r, c));
            return values;
        }

        /// <summary>An array fills the cells it covers from the top-left; one value fills every cell.</summary>
        private void _enter(object value)
        {
            if (!(value is object[,] values))
            {
                Each(c => c.Enter(value));
                return;
            }

            int rows = Math.Min(values.GetLength(0), R2 - R1 + 1), columns = Math.Min(values.GetLength(1), C2 - C1 + 1);
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                    Cell(R1 + r, C1 + c).Enter(values[values.GetLowerBound(0) + r, values.GetLowerBound(1) + c]);
        }
    }

    /// <summary>Range.Rows / Range.Columns: their number, and AutoFit.</summary>
    public sealed class ExcelLines
    {
        private readonly ExcelRange _range;
        private readonly bool _rows;

        internal ExcelLines(ExcelRange range, bool rows)
        {
            _range = range;
            _rows = rows;
        }

        public int Count => _rows ? _range.R2 - _range.R1 + 1 : _range.C2 - _range.C1 + 1;

        /// <summary>Fitting lines to their text is Excel's layout work; here a fitted line goes back to the standard size.</summary>
        public void AutoFit()
        {
            for (int i = _rows ? _range.R1 : _range.C1; i <= (_rows ? _range.R2 : _range.C2); i++)
                (_rows ? _range.Worksheet.Heights : _range.Worksheet.Widths).Remove(i);
        }
    }

    /// <summary>One cell: what was entered, its format, and the comment, validation and format conditions on it.</summary>
    internal sealed class ExcelCell
    {
        /// <summary>A cell never written: the defaults, read only.</summary>
        internal static readonly ExcelCell Blank = new ExcelCell(0, 0);

        internal int Row, Column;
        internal object Value;
        internal string Formula;
        internal string NumberFormat = "General";
        internal ExcelFont Font = new ExcelFont();
        internal int? Fill;
        internal bool WrapText;
        internal int HorizontalAlignment = 1, VerticalAlignment = -4107;
        internal string Style = "Normal";
        /// <summary>Line styles of the left, top, bottom and right edges (xlLineStyleNone -4142).</summary>
        internal int[] Edges = { -4142, -4142, -4142, -4142 };
        internal ExcelComment Comment;
        internal ExcelValidationRule Validation;
        internal List<ExcelFormatCondition> Conditions = new List<ExcelFormatCondition>();

        internal ExcelCell(int row, int column)
        {
            Row = row;
            Column = column;
        }

        /// <summary>
        /// As typed into Excel: text starting with an apostrophe is that text without it, text starting with =, +, - or @
        /// is a formula (kept as its text), anything else is the value itself; empty text empties the cell.
        /// </summary>
        internal void Enter(object value)
        {
            string text = value as string;
            Formula = text != null && text.Length > 0 && "=+-@".IndexOf(text[0]) >= 0 ? text : null;
            Value = Formula ?? (text == "" ? null : text != null && text[0] == '\'' ? text.Substring(1) : value);
        }

        internal ExcelCell CopyTo(ExcelWorksheet sheet)
        {
            var copy = (ExcelCell)MemberwiseClone();
            copy.Font = Font.Copy();
            copy.Edges = (int[])Edges.Clone();
            copy.Conditions = new List<ExcelFormatCondition>(Conditions);
            copy.Comment = Comment == null ? null : new ExcelComment(sheet, copy, Comment.Text());
            return copy;
        }
    }

    /// <summary>A font's settings as kept by a cell or a style.</summary>
    public sealed class ExcelFont
    {
        public string Name { get; set; } = "Calibri";

        public double Size { get; set; } = 11;

        public bool Bold { get; set; }

        public bool Italic { get; set; }

        /// <summary>xlUnderlineStyleNone (-4142), single (2) …</summary>
        public int Underline { get; set; } = -4142;

        public int Color { get; set; }

        internal ExcelFont Copy() => (ExcelFont)MemberwiseClone();
    }

    /// <summary>Range.Font: the fonts of the range's cells.</summary>
    public sealed class ExcelRangeFont
    {
        private readonly ExcelRange _range;

        internal ExcelRangeFont(ExcelRange range) => _range = range;

        public object Name { get => _range.Common(c => c.Font.Name); set => _range.Each(c => c.Font.Name = Convert.ToString(value)); }

        public object Size { get => _range.Common(c => c.Font.Size); set => _range.Each(c => c.Font.Size = Convert.ToDouble(value)); }

        public object Bold { get => _range.Common(c => c.Font.Bold); set => _range.Each(c => c.Font.Bold = Convert.ToBoolean(value)); }

        public object Italic { get => _range.Common(c => c.Font.Italic); set => _range.Each(c => c.Font.Italic = Convert.ToBoolean(value)); }

        public object Underline { get => _range.Common(c => c.Font.Underline); set => _range.Each(c => c.Font.Underline = Convert.ToInt32(value)); }

        public object Color { get => _range.Common(c => c.Font.Color); set => _range.Each(c => c.Font.Color = Convert.ToInt32(value)); }
    }

    /// <summary>
    /// Range.Interior: the cells' fill. No fill reads ColorIndex xlColorIndexNone (-4142) and Color white. Excel's
    /// palette is not kept: a filled cell reads ColorIndex 0, and only xlColorIndexNone can be set.
    /// </summary>
    public sealed class ExcelInterior
    {
        private readonly ExcelRange _range;

        internal ExcelInterior(ExcelRange range) => _range = range;

        public object ColorIndex
        {
            get => _range.Common(c => c.Fill == null ? -4142 : 0);
            set
            {
                if (Convert.ToInt32(value) != -4142)
                    throw new NotSupportedException("OfficeHost keeps no colour palette: set Interior.Color.");
                _range.Each(c => c.Fill = null);
            }
        }

        public object Color { get => _range.Common(c => c.Fill ?? 0xFFFFFF); set => _range.Each(c => c.Fill = Convert.ToInt32(value)); }
    }

    /// <summary>Range.Borders: the line style of every edge of the range's cells.</summary>
    public sealed class ExcelBorders
    {
        private readonly ExcelRange _range;

        internal ExcelBorders(ExcelRange range) => _range = range;

        public object LineStyle
        {
            get => _range.Common(c => c.Edges.Distinct().Count() == 1 ? c.Edges[0] : (object)DBNull.Value);
            set => _range.Each(c => c.Edges = Enumerable.Repeat(Convert.ToInt32(value), 4).ToArray());
        }
    }
}
