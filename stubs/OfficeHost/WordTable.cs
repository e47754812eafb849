using System;
using System.Collections.Generic;
using System.Linq;

namespace OfficeHost
{
    /// <summary>The document's tables (or those a range touches), in document order.</summary>
    public sealed class WordTables : OfficeCollection<WordTable>
    {
        private readonly WordDocument _document;

        internal WordTables(WordDocument document, IEnumerable<WordTable> tables)
        {
            _document = document;
            Items.AddRange(tables);
        }

        /// <summary>A table at the range's start, each cell empty; a table added at the very end gets a paragraph after it.</summary>
        public WordTable Add(WordRange range, int numRows, int numColumns, object defaultTableBehavior = null, object autoFitBehavior = null)
        {
            var story = _document.Main;
            if (range.End > range.Start)
                range.Text = "";
            int at = range.Start;
            var table = new WordTable(_document);
            string text = string.Concat(Enumerable.Repeat(string.Concat(Enumerable.Repeat("\r\a", numColumns + 1)), numRows));
            story.Replace(at, at, at == story.Text.Length ? text + "\r" : text, null);
            for (int r = 0; r < numRows; r++)
                table.AddRowAt(at + r * (numColumns + 1) * 2, numColumns);
            _document.TableList.Add(table);
            return table;
        }
    }

    /// <summary>
    /// A table in the main text: each cell is its text followed by an end-of-cell mark "\r\a", each row ends with an
    /// end-of-row mark "\r\a". Cells and row ends are live ranges, so the table moves and grows with edits.
    /// </summary>
    public sealed class WordTable
    {
        internal readonly List<List<WordRange>> CellRanges = new List<List<WordRange>>();
        internal readonly List<WordRange> RowEnds = new List<WordRange>();
        private readonly WordDocument _document;

        private readonly Dictionary<WordRange, Dictionary<string, object>> _shading = new Dictionary<WordRange, Dictionary<string, object>>();
        private readonly Dictionary<string, object> _borders = new Dictionary<string, object>();

        internal WordTable(WordDocument document)
        {
            _document = document;
        }

        internal WordDocument Document => _document;

        internal bool Alive
        {
            get
            {
                for (int r = RowEnds.Count - 1; r >= 0; r--)
                {
                    if (RowEnds[r].End - RowEnds[r].Start < 2)
                    {
                        RowEnds.RemoveAt(r);
                        CellRanges.RemoveAt(r);
                    }
                }

                return RowEnds.Count > 0;
            }
        }

        internal IEnumerable<WordCell> AllCells =>
            CellRanges.SelectMany((row, r) => row.Select((_, c) => new WordCell(this, r + 1, c + 1)));

        internal void AddRowAt(int at, int numColumns)
        {
            var row = new List<WordRange>();
            for (int c = 0; c < numColumns; c++)
                row.Add(_document.Main.Range(at + c * 2, at + c * 2 + 2));
            int index = RowEnds.Count(e => e.Start < at);
            CellRanges.Insert(index, row);
            RowEnds.Insert(index, _document.Main.Range(at + numColumns * 2, at + numColumns * 2 + 2));
        }

        public WordRange Range => _document.Main.Range(CellRanges[0][0].Start, RowEnds[RowEnds.Count - 1].End);

        public WordRows Rows => new WordRows(this);

        public WordColumns Columns => new WordColumns(this);

        public WordCell Cell(int row, int column)
        {
            if (row < 1 || row > CellRanges.Count || column < 1 || column > CellRanges[row - 1].Count)
                throw new ArgumentException("The requested member of the collection does not exist.");
            return new WordCell(this, row, column);
        }

        public object Style { get; set; } = "";

        public WordShading Shading => WordShading.Of(AllCells.Select(c => CellValues(c.RowIndex, c.ColumnIndex)).ToList());

        public WordBorders Borders => WordBorders.Of(_borders);

        /// <summary>1 wdPreferredWidthAuto, 2 percent, 3 points.</summary>
        public int PreferredWidthType { get; set; } = 1;

        public double PreferredWidth { get; set; }

        internal bool AllowAutoFit { get; private set; } = true;

        /// <summary>0 wdAutoFitFixed turns autofit off; 1 content and 2 window turn it on.</summary>
        public void AutoFitBehavior(int behavior) => AllowAutoFit = behavior != 0;

        public void Delete()
        {
            _document.Main.Replace(Range.Start, Range.End, "", null);
            _document.TableList.Remove(this);
        }

        /// <summary>The table becomes paragraphs, one a row with the cells joined by the separator (0 paragraph marks,
        /// 1 tabs, 2 commas).</summary>
        public WordRange ConvertToText(object separator = null)
        {
            int kind = Convert.ToInt32(separator ?? 1);
            string join = kind == 0 ? "\r" : kind == 2 ? "," : "\t";
            string text = string.Concat(CellRanges.Select(row => string.Join(join,
                row.Select(cell => _document.Main.Text.Substring(cell.Start, cell.End - cell.Start - 2))) + "\r"));
            int start = Range.Start;
            _document.Main.Replace(start, Range.End, text, null);
            _document.TableList.Remove(this);
            return _document.Main.Range(start, start + text.Length);
        }

        /// <summary>A cell's shading values.</summary>
        internal Dictionary<string, object> CellValues(int row, int column)
        {
            var anchor = CellRanges[row - 1][column - 1];
            if (!_shading.TryGetValue(anchor, out var values))
                _shading[anchor] = values = new Dictionary<string, object>();
            return values;
        }

        internal WordShading RowShading(int row) =>
            WordShading.Of(CellRanges[row - 1].Select((_, c) => CellValues(row, c + 1)).ToList());

        internal WordShading ColumnShading(int column) =>
            WordShading.Of(AllCells.Where(c => c.ColumnIndex == column).Select(c => CellValues(c.RowIndex, column)).ToList());

        internal int ColumnCount => CellRanges.Count == 0 ? 0 : CellRanges.Max(r => r.Count);
    }

    public sealed class WordCell
    {
        private readonly WordTable _table;

        internal WordCell(WordTable table, int row, int column)
        {
            _table = table;
            RowIndex = row;
            ColumnIndex = column;
        }

        public int RowIndex { get; }

        public int ColumnIndex { get; }

        internal WordRange Anchor => _table.CellRanges[RowIndex - 1][ColumnIndex - 1];

        /// <summary>The cell's text and its end mark.</summary>
        public WordRange Range => Anchor.Duplicate;

        public WordShading Shading => WordShading.Of(new List<Dictionary<string, object>> { _table.CellValues(RowIndex, ColumnIndex) });

        /// <summary>The cells from this one to the other become this cell: their texts join it as paragraphs, the cells to
        /// its right go, the ones below are emptied.</summary>
        public void Merge(WordCell mergeTo)
        {
            var main = _table.Document.Main;
            for (int r = mergeTo.RowIndex; r >= RowIndex; r--)
            {
                for (int c = mergeTo.ColumnIndex; c >= ColumnIndex; c--)
                {
                    if (r == RowIndex && c == ColumnIndex)
                        continue;
                    var cell = _table.CellRanges[r - 1][c - 1];
                    string text = main.Text.Substring(cell.Start, cell.End - cell.Start - 2);
                    main.Replace(cell.Start, c > ColumnIndex ? cell.End : cell.End - 2, "", null);
                    if (c > ColumnIndex)
                        _table.CellRanges[r - 1].RemoveAt(c - 1);
                    if (text.Length > 0)
                        main.Replace(Anchor.End - 2, Anchor.End - 2, "\r" + text, main.Range(Anchor.End - 2, Anchor.End - 2));
                }
            }
        }
    }

    public sealed class WordRows : OfficeCollection<WordRow>
    {
        private readonly WordTable _table;

        internal WordRows(WordTable table)
        {
            _table = table;
            for (int r = 1; r <= table.CellRanges.Count; r++)
                Items.Add(new WordRow(table, r));
        }

        /// <summary>A row of empty cells before the given row, else at the end.</summary>
        public WordRow Add(object beforeRow = null)
        {
            int at = beforeRow is WordRow before ? before.Range.Start : _table.Range.End;
            int columns = _table.ColumnCount;
            _table.Document.Main.Replace(at, at, string.Concat(Enumerable.Repeat("\r\a", columns + 1)), null);
            _table.AddRowAt(at, columns);
            return new WordRow(_table, _table.RowEnds.FindIndex(e => e.Start == at + columns * 2) + 1);
        }
    }

    public sealed class WordRow
    {
        private readonly WordTable _table;

        internal WordRow(WordTable table, int index)
        {
            _table = table;
            Index = index;
        }

        public int Index { get; }

        public WordRange Range => _table.Document.Main.Range(_table.CellRanges[Index - 1][0].Start, _table.RowEnds[Index - 1].End);

        public OfficeCollection<WordCell> Cells
        {
            get
            {
                var cells = new OfficeCollection<WordCell>();
                for (int c = 1; c <= _table.CellRanges[Index - 1].Count; c++)
                    cells.Add(new WordCell(_table, Index, c));
                return cells;
            }
        }

        public WordShading Shading => _table.RowShading(Index);

        public int HeadingFormat { get; set; }

        public void Delete()
        {
            var range = Range;
            _table.Document.Main.Replace(range.Start, range.End, "", null);
            _ = _table.Alive;
        }
    }

    public sealed class WordColumns : OfficeCollection<WordColumn>
    {
        private readonly WordTable _table;

        internal WordColumns(WordTable table)
        {
            _table = table;
            for (int c = 1; c <= table.ColumnCount; c++)
                Items.Add(new WordColumn(table, c));
        }

        /// <summary>An empty cell at the end of every row.</summary>
        public WordColumn Add(object beforeColumn = null)
        {
            for (int r = 0; r < _table.CellRanges.Count; r++)
            {
                int at = _table.RowEnds[r].Start;
                _table.Document.Main.Replace(at, at, "\r\a", null);
                _table.CellRanges[r].Add(_table.Document.Main.Range(at, at + 2));
            }

            return new WordColumn(_table, _table.ColumnCount);
        }
    }

    public sealed class WordColumn
    {
        private readonly WordTable _table;

        internal WordColumn(WordTable table, int index)
        {
            _table = table;
            Index = index;
        }

        public int Index { get; }

        public WordShading Shading => _table.ColumnShading(Index);

        public void Delete()
        {
            foreach (var row in _table.CellRanges.Where(r => r.Count >= Index))
            {
                var cell = row[Index - 1];
                _table.Document.Main.Replace(cell.Start, cell.End, "", null);
                row.RemoveAt(Index - 1);
            }
        }
    }

    /// <summary>Shading keeps what is set (wdColorAutomatic by default): of characters, of cells, or of several cells
    /// at once (a row, a column, a table), reading a value only when they agree.</summary>
    public sealed class WordShading
    {
        private readonly Func<string, object, object> _get;
        private readonly Action<string, object> _set;

        internal WordShading(Func<string, object, object> get, Action<string, object> set)
        {
            _get = get;
            _set = set;
        }

        internal static WordShading Of(WordRange range) =>
            new WordShading((key, fallback) => range.CharacterValue("Shading." + key, fallback),
                (key, value) => range.Story.SetFormat(range.Start, range.End, "Shading." + key, value));

        internal static WordShading Of(List<Dictionary<string, object>> cells) =>
            new WordShading((key, fallback) =>
            {
                var values = cells.Select(c => c.TryGetValue(key, out var v) ? v : fallback).Distinct().ToList();
                return values.Count == 1 ? values[0] : WordFont.Undefined;
            }, (key, value) => cells.ForEach(c => c[key] = value));

        public int BackgroundPatternColor
        {
            get => Convert.ToInt32(_get("BackgroundPatternColor", -16777216));
            set => _set("BackgroundPatternColor", value);
        }

        public int Texture
        {
            get => Convert.ToInt32(_get("Texture", 0));
            set => _set("Texture", value);
        }
    }

    /// <summary>
    /// Borders: each side (by Word's index, -1 top, -2 left, -3 bottom, -4 right, to -8) keeps its line style, colour and
    /// width; a table's are switched on as a whole.
    /// </summary>
    public sealed class WordBorders
    {
        private readonly Func<string, object, object> _get;
        private readonly Action<string, object> _set;

        internal WordBorders(Func<string, object, object> get, Action<string, object> set)
        {
            _get = get;
            _set = set;
        }

        internal static WordBorders Of(WordRange range) =>
            new WordBorders((key, fallback) => range.CharacterValue("Border." + key, fallback),
                (key, value) => range.Story.SetFormat(range.Start, range.End, "Border." + key, value));

        internal static WordBorders Of(Dictionary<string, object> values) =>
            new WordBorders((key, fallback) => values.TryGetValue(key, out var v) ? v : fallback, (key, value) => values[key] = value);

        public int Enable
        {
            get => Convert.ToInt32(_get("Enable", 0));
            set => _set("Enable", value);
        }

        public WordBorder Item(int index) => index >= -8 && index <= -1 ? new WordBorder(index, _get, _set)
            : throw new ArgumentException("The requested member of the collection does not exist.");
    }

    public sealed class WordBorder
    {
        private readonly string _side;
        private readonly Func<string, object, object> _get;
        private readonly Action<string, object> _set;

        internal WordBorder(int index, Func<string, object, object> get, Action<string, object> set)
        {
            _side = index + ".";
            _get = get;
            _set = set;
        }

        public int LineStyle { get => Convert.ToInt32(_get(_side + "LineStyle", 0)); set => _set(_side + "LineStyle", value); }

        public int Color { get => Convert.ToInt32(_get(_side + "Color", -16777216)); set => _set(_side + "Color", value); }

        public int LineWidth { get => Convert.ToInt32(_get(_side + "LineWidth", 4)); set => _set(_side + "LineWidth", value); }
    }
}
