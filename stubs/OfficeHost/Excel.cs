using System.Collections.Generic;

namespace OfficeHost
{
    /// <summary>Excel with one open workbook of one sheet in one window.</summary>
    public sealed class ExcelApplication
    {
        public ExcelApplication()
        {
            var workbook = Workbooks.Add(new ExcelWorkbook(this, "Book1", "Sheet1"));
            var sheet = workbook.Worksheets[1];
            sheet.Cells["A1"] = "Region";
            sheet.Cells["B1"] = "Sales";
            sheet.Cells["A2"] = "North";
            sheet.Cells["B2"] = 120.0;
            Windows.Add(new ExcelWindow(workbook));
        }

        public string Name => "Microsoft Excel";

        public int Hwnd { get; } = Hwnds.Next();

        public OfficeCollection<ExcelWorkbook> Workbooks { get; } = new OfficeCollection<ExcelWorkbook>();

        public OfficeCollection<ExcelWindow> Windows { get; } = new OfficeCollection<ExcelWindow>();

        public ExcelWindow ActiveWindow => Windows[1];

        public ExcelWorkbook ActiveWorkbook => ActiveWindow.Parent;

        public ExcelWorksheet ActiveSheet => ActiveWorkbook.ActiveSheet;

        public ExcelRange Selection => ActiveWindow.Selection;
    }

    public sealed class ExcelWindow
    {
        public ExcelWindow(ExcelWorkbook workbook)
        {
            Parent = workbook;
            Selection = new ExcelRange(workbook.ActiveSheet, "A", 1);
        }

        public int Hwnd { get; } = Hwnds.Next();

        public string Caption => Parent.Name;

        public ExcelWorkbook Parent { get; }

        public ExcelRange Selection { get; }
    }

    public sealed class ExcelWorkbook
    {
        public ExcelWorkbook(ExcelApplication application, string name, params string[] sheetNames)
        {
            Application = application;
            Name = name;
            foreach (var sheetName in sheetNames)
                Worksheets.Add(new ExcelWorksheet(this, sheetName));
        }

        public ExcelApplication Application { get; }

        public string Name { get; }

        public string FullName => Name;

        public OfficeCollection<ExcelWorksheet> Worksheets { get; } = new OfficeCollection<ExcelWorksheet>();

        public OfficeCollection<ExcelWorksheet> Sheets => Worksheets;

        public ExcelWorksheet ActiveSheet => Worksheets[1];
    }

    /// <summary>A sheet keeps its cell values by A1 address.</summary>
    public sealed class ExcelWorksheet
    {
        internal readonly Dictionary<string, object> Cells = new Dictionary<string, object>();

        public ExcelWorksheet(ExcelWorkbook parent, string name)
        {
            Parent = parent;
            Name = name;
        }

        public ExcelWorkbook Parent { get; }

        public string Name { get; set; }
    }

    /// <summary>A single cell.</summary>
    public sealed class ExcelRange
    {
        private readonly string _column;
        private readonly int _row;

        public ExcelRange(ExcelWorksheet worksheet, string column, int row)
        {
            Worksheet = worksheet;
            _column = column;
            _row = row;
        }

        public ExcelWorksheet Worksheet { get; }

        /// <summary>Absolute A1 form, as Excel gives it: $A$1.</summary>
        public string Address => "$" + _column + "$" + _row;

        public object Value2
        {
            get => Worksheet.Cells.TryGetValue(_column + _row, out var value) ? value : null;
            set => Worksheet.Cells[_column + _row] = value;
        }
    }
}
