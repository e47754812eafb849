using System.Collections.Generic;
using System.Linq;

namespace OfficeHost
{
    /// <summary>A chart: its type, title and the data sheet it is drawn from. Drawing it is PowerPoint's work and
    /// not done here.</summary>
    public sealed class PowerPointChart
    {
        /// <summary>XlChartType: column 51, line 4, bar 57, pie 5.</summary>
        public int ChartType { get; set; }

        public int ChartStyle { get; set; }

        public bool HasTitle { get; set; }

        public PowerPointChartTitle ChartTitle { get; } = new PowerPointChartTitle();

        public PowerPointChartData ChartData { get; } = new PowerPointChartData();

        /// <summary>What SetSourceData was given: the data range and XlRowCol (columns 2).</summary>
        public string SourceData { get; private set; }

        public int PlotBy { get; private set; }

        public void SetSourceData(string source, int plotBy)
        {
            SourceData = source;
            PlotBy = plotBy;
        }
    }

    public sealed class PowerPointChartTitle
    {
        public string Text { get; set; } = "";
    }

    /// <summary>The chart's embedded workbook. Activate opens it in Excel; here it is always at hand.</summary>
    public sealed class PowerPointChartData
    {
        public PowerPointChartWorkbook Workbook { get; } = new PowerPointChartWorkbook();

        public void Activate()
        {
        }
    }

    public sealed class PowerPointChartWorkbook
    {
        public PowerPointChartWorkbook() => Worksheets.Add(new PowerPointChartSheet { Name = "Sheet1" });

        public OfficeCollection<PowerPointChartSheet> Worksheets { get; } = new OfficeCollection<PowerPointChartSheet>();
    }

    /// <summary>A data sheet keeps cell values by row and column. Cells[row, column] and Range["A1:C4"] index into
    /// the sheet itself.</summary>
    public sealed class PowerPointChartSheet
    {
        internal readonly Dictionary<(int Row, int Column), object> Values = new Dictionary<(int Row, int Column), object>();

        public string Name { get; set; }

        public PowerPointChartSheet Cells => this;

        public PowerPointChartSheet Range => this;

        public PowerPointChartCell this[int row, int column] => new PowerPointChartCell(this, row, column);

        public PowerPointChartRange this[string address] => new PowerPointChartRange(this, address);
    }

    public sealed class PowerPointChartCell
    {
        private readonly PowerPointChartSheet _sheet;
        private readonly (int, int) _at;

        internal PowerPointChartCell(PowerPointChartSheet sheet, int row, int column)
        {
            _sheet = sheet;
            _at = (row, column);
        }

        public object Value
        {
            get => _sheet.Values.TryGetValue(_at, out var value) ? value : null;
            set => _sheet.Values[_at] = value;
        }
    }

    /// <summary>A block of cells given in A1 form (A1:Z50).</summary>
    public sealed class PowerPointChartRange
    {
        private readonly PowerPointChartSheet _sheet;
        private readonly (int Row, int Column) _from, _to;

        internal PowerPointChartRange(PowerPointChartSheet sheet, string address)
        {
            _sheet = sheet;
            var corners = address.Replace("$", "").Split(':');
            _from = _cell(corners[0]);
            _to = _cell(corners[corners.Length - 1]);
        }

        public void ClearContents()
        {
            foreach (var at in _sheet.Values.Keys.Where(at => at.Row >= _from.Row && at.Row <= _to.Row && at.Column >= _from.Column && at.Column <= _to.Column).ToList())
                _sheet.Values.Remove(at);
        }

        private static (int Row, int Column) _cell(string a1)
        {
            int column = 0, i = 0;
            for (; i < a1.Length && char.IsLetter(a1[i]); i++)
                column = column * 26 + char.ToUpperInvariant(a1[i]) - 'A' + 1;
            return (int.Parse(a1.Substring(i)), column);
        }
    }
}
