using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace OfficeHost
{
    /// <summary>A sheet's tables (ListObjects), found by position or by name.</summary>
    public sealed class ExcelListObjects : OfficeCollection<ExcelListObject>
    {
        /// <summary>ListObjects.Add(xlSrcRange, range, , xlYes|xlNo): a table "TableN" over the range.</summary>
        public ExcelListObject Add(object SourceType = null, object Source = null, object LinkSource = null, object XlListObjectHasHeaders = null)
        {
            var range = (ExcelRange)Source;
            var table = new ExcelListObject(this, range, XlListObjectHasHeaders == null || Convert.ToInt32(XlListObjectHasHeaders) != 2);
            table.Name = "Table" + ++range.Worksheet.Parent.TableCount;
            return base.Add(table);
        }

        public ExcelListObject Item(string name) =>
            Items.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new COMException("Invalid index.", unchecked((int)0x8002000B));

        internal void Remove(ExcelListObject table) => Items.Remove(table);
    }

    /// <summary>A table: its name, its range (header row first when it has one) and its style name.</summary>
    public sealed class ExcelListObject
    {
        private readonly ExcelListObjects _parent;

        internal ExcelListObject(ExcelListObjects parent, ExcelRange range, bool showHeaders)
        {
            _parent = parent;
            Range = range;
            ShowHeaders = showHeaders;
        }

        public string Name { get; set; }

        public ExcelRange Range { get; private set; }

        public bool ShowHeaders { get; set; }

        public object TableStyle { get; set; } = "TableStyleMedium2";

        /// <summary>The rows under the header; null when there are none.</summary>
        public ExcelRange DataBodyRange => Range.R2 < Range.R1 + (ShowHeaders ? 1 : 0)
            ? null
            : new ExcelRange(Range.Worksheet, Range.R1 + (ShowHeaders ? 1 : 0), Range.C1, Range.R2, Range.C2);

        public ExcelTableLines ListRows => new ExcelTableLines(Range.R2 - Range.R1 + 1 - (ShowHeaders ? 1 : 0));

        public OfficeCollection<ExcelListColumn> ListColumns
        {
            get
            {
                var columns = new OfficeCollection<ExcelListColumn>();
                for (int c = Range.C1; c <= Range.C2; c++)
                    columns.Add(new ExcelListColumn(this, c));
                return columns;
            }
        }

        public void Resize(object Range) => this.Range = (ExcelRange)Range;

        /// <summary>The table goes; its cells keep their values and formats.</summary>
        public void Unlist() => _parent.Remove(this);
    }

    /// <summary>ListRows: how many.</summary>
    public sealed class ExcelTableLines
    {
        internal ExcelTableLines(int count) => Count = count;

        public int Count { get; }
    }

    /// <summary>One column of a table: its header text and its body cells.</summary>
    public sealed class ExcelListColumn
    {
        private readonly ExcelListObject _table;
        private readonly int _column;

        internal ExcelListColumn(ExcelListObject table, int column)
        {
            _table = table;
            _column = column;
        }

        public string Name => _table.ShowHeaders ? Convert.ToString(_table.Range[1, _column - _table.Range.C1 + 1].Value2) : "Column" + (_column - _table.Range.C1 + 1);

        public ExcelRange DataBodyRange
        {
            get
            {
                var body = _table.DataBodyRange;
                return body == null ? null : new ExcelRange(body.Worksheet, body.R1, _column, body.R2, _column);
            }
        }
    }

    /// <summary>A sheet's auto filter: its range and the criteria kept per field (1-based column of the range).</summary>
    public sealed class ExcelAutoFilter
    {
        internal ExcelAutoFilter(ExcelRange range) => Range = range;

        public ExcelRange Range { get; }

        public System.Collections.Generic.Dictionary<int, string> Criteria { get; } = new System.Collections.Generic.Dictionary<int, string>();
    }
}
