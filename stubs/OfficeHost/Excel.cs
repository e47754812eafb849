using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace OfficeHost
{
    /// <summary>
    /// Excel with one open workbook of one sheet in one window at start; workbooks added, opened or made by a sheet's
    /// Copy get a window of their own, and the window opened last is the active one. A workbook is plain data: cells
    /// keep what is entered (a formula keeps its text, nothing is calculated), and its objects keep what is set. Files
    /// are the stand-in's own XML or a .csv (ExcelFile.cs); Range.Copy puts the cells on the application's clipboard.
    /// </summary>
    public sealed class ExcelApplication
    {
        public ExcelApplication()
        {
            Workbooks = new ExcelWorkbooks(this);
            var sheet = Workbooks.Add().Worksheets[1];
            sheet.Range["A1"].Value2 = "Region";
            sheet.Range["B1"].Value2 = "Sales";
            sheet.Range["A2"].Value2 = "North";
            sheet.Range["B2"].Value2 = 120.0;
        }

        public string Name => "Microsoft Excel";

        public int Hwnd { get; } = Hwnds.Next();

        public ExcelWorkbooks Workbooks { get; }

        public ExcelWindows Windows { get; } = new ExcelWindows();

        public ExcelWindow ActiveWindow => Windows[Windows.Count];

        public ExcelWorkbook ActiveWorkbook => ActiveWindow.Parent;

        public ExcelWorksheet ActiveSheet => ActiveWorkbook.ActiveSheet;

        public ExcelRange Selection => ActiveWindow.Selection;

        /// <summary>What Range.Copy put on the clipboard: a copy of the copied cells, on a sheet of no workbook.</summary>
        internal ExcelRange Clipboard;

        /// <summary>xlCalculationAutomatic (-4105), manual (-4135) or semiautomatic (2): kept as set.</summary>
        public int Calculation { get; set; } = -4105;

        /// <summary>Formulas keep their text here, so there is nothing to recalculate.</summary>
        public void Calculate()
        {
        }

        /// <summary>Application.International(index): only xlListSeparator (5), from the machine's culture.</summary>
        public ExcelIndexed<object> International => new ExcelIndexed<object>((index, _) => Convert.ToInt32(index) == 5
            ? CultureInfo.CurrentCulture.TextInfo.ListSeparator
            : throw new NotSupportedException("OfficeHost keeps only International(5), the list separator."));

        /// <summary>The cells two ranges share, or null when they share none (other sheets included).</summary>
        public ExcelRange Intersect(object Arg1, object Arg2)
        {
            ExcelRange arg1 = (ExcelRange)Arg1, arg2 = (ExcelRange)Arg2;
            if (arg1.Worksheet != arg2.Worksheet)
                return null;
            int r1 = Math.Max(arg1.R1, arg2.R1), c1 = Math.Max(arg1.C1, arg2.C1);
            int r2 = Math.Min(arg1.R2, arg2.R2), c2 = Math.Min(arg1.C2, arg2.C2);
            return r1 <= r2 && c1 <= c2 ? new ExcelRange(arg1.Worksheet, r1, c1, r2, c2) : null;
        }
    }

    /// <summary>The open workbooks: new ones and ones opened from a file, each shown in a window of its own.</summary>
    public sealed class ExcelWorkbooks : OfficeCollection<ExcelWorkbook>
    {
        private readonly ExcelApplication _application;
        private int _untitled;

        internal ExcelWorkbooks(ExcelApplication application) => _application = application;

        /// <summary>A new workbook "BookN" of one empty sheet.</summary>
        public ExcelWorkbook Add(object Template = null) => Show(new ExcelWorkbook(_application, NextName(), "Sheet1"));

        /// <summary>A file that SaveCopyAs or SaveAs wrote, or a .csv, as a workbook named after the file.</summary>
        public ExcelWorkbook Open(string Filename) => Show(ExcelFile.Open(_application, Filename));

        internal string NextName() => "Book" + ++_untitled;

        internal ExcelWorkbook Show(ExcelWorkbook workbook)
        {
            _application.Windows.Add(new ExcelWindow(base.Add(workbook)));
            return workbook;
        }

        internal void Close(ExcelWorkbook workbook)
        {
            Items.Remove(workbook);
            _application.Windows.Close(workbook);
        }
    }

    public sealed class ExcelWindows : OfficeCollection<ExcelWindow>
    {
        internal void Close(ExcelWorkbook workbook) => Items.RemoveAll(w => w.Parent == workbook);
    }

    public sealed class ExcelWindow
    {
        public ExcelWindow(ExcelWorkbook workbook)
        {
            Parent = workbook;
            Selection = workbook.ActiveSheet.Range["A1"];
        }

        public int Hwnd { get; } = Hwnds.Next();

        public string Caption => Parent.Name;

        public ExcelWorkbook Parent { get; }

        /// <summary>The active cell, or the range Range.Select selected; Range.Activate moves it.</summary>
        public ExcelRange Selection { get; internal set; }

        public bool FreezePanes { get; set; }

        public bool DisplayGridlines { get; set; } = true;
    }

    public sealed class ExcelWorkbook
    {
        private string _password;

        internal int TableCount;

        public ExcelWorkbook(ExcelApplication application, string name, params string[] sheetNames)
        {
            Application = application;
            Name = name;
            Worksheets = new ExcelSheets(this);
            foreach (var sheetName in sheetNames)
                Worksheets.Place(new ExcelWorksheet(this, sheetName), null, null);
            ActiveSheet = Worksheets[1];
        }

        public ExcelApplication Application { get; }

        public string Name { get; private set; }

        public string FullName => Name;

        /// <summary>xlOpenXMLWorkbook (51) unless opened from or saved as another format.</summary>
        public int FileFormat { get; internal set; } = 51;

        public ExcelSheets Worksheets { get; }

        public ExcelSheets Sheets => Worksheets;

        public ExcelWorksheet ActiveSheet { get; internal set; }

        public ExcelNames Names { get; } = new ExcelNames();

        public ExcelStyles Styles { get; } = new ExcelStyles();

        public bool ProtectStructure { get; private set; }

        public void Protect(object Password = null, object Structure = null, object Windows = null)
        {
            _password = Password as string;
            ProtectStructure = true;
        }

        public void Unprotect(object Password = null)
        {
            ExcelWorksheet.CheckPassword(_password, Password);
            _password = null;
            ProtectStructure = false;
        }

        public ExcelPivotCaches PivotCaches() => new ExcelPivotCaches();

        /// <summary>Writes the sheets' values and formulas to the file in this workbook's format; this workbook stays as it is.</summary>
        public void SaveCopyAs(string Filename) => ExcelFile.Save(this, Filename, FileFormat);

        /// <summary>Writes the file in the given format (default: this workbook's), which the workbook then is, named after the file.</summary>
        public void SaveAs(string Filename, object FileFormat = null)
        {
            this.FileFormat = FileFormat == null ? this.FileFormat : Convert.ToInt32(FileFormat);
            ExcelFile.Save(this, Filename, this.FileFormat);
            Name = System.IO.Path.GetFileName(Filename);
        }

        /// <summary>Closes the workbook and its window; there is no file of its own to save changes to.</summary>
        public void Close(object SaveChanges = null) => Application.Workbooks.Close(this);
    }

    /// <summary>The workbook's sheets in tab order; found by position or by name (any case).</summary>
    public sealed class ExcelSheets : OfficeCollection<ExcelWorksheet>
    {
        private readonly ExcelWorkbook _workbook;

        internal ExcelSheets(ExcelWorkbook workbook) => _workbook = workbook;

        [IndexerName("Index")]
        public ExcelWorksheet this[string name] => Item(name);

        public ExcelWorksheet Item(string name) =>
            Items.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new COMException("Invalid index.", unchecked((int)0x8002000B));

        /// <summary>A new sheet "SheetN" before or after a given sheet (default: before the active one); it becomes active.</summary>
        public ExcelWorksheet Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            int n = Items.Count + 1;
            while (Items.Any(s => string.Equals(s.Name, "Sheet" + n, StringComparison.OrdinalIgnoreCase)))
                n++;
            var sheet = new ExcelWorksheet(_workbook, "Sheet" + n);
            Place(sheet, Before ?? (After == null ? _workbook.ActiveSheet : null), After);
            _workbook.ActiveSheet = sheet;
            return sheet;
        }

        internal void Place(ExcelWorksheet sheet, object before, object after)
        {
            Items.Remove(sheet);
            int at = before != null ? Items.IndexOf((ExcelWorksheet)before) : after != null ? Items.IndexOf((ExcelWorksheet)after) + 1 : Items.Count;
            Items.Insert(at, sheet);
        }

        internal void Remove(ExcelWorksheet sheet) => Items.Remove(sheet);
    }

    /// <summary>
    /// A sheet keeps its cells by (row, column), its column widths and row heights where set, and its objects: tables,
    /// an auto filter, pivot tables, chart objects, shapes and page setup.
    /// </summary>
    public sealed class ExcelWorksheet
    {
        /// <summary>Excel's standard column of 8.43 characters is 48 points wide; its standard row is 15 points high.</summary>
        internal const double StandardWidth = 8.43, StandardHeight = 15, PointsPerCharacter = 48 / StandardWidth;

        internal readonly Dictionary<(int Row, int Column), ExcelCell> CellMap = new Dictionary<(int, int), ExcelCell>();
        internal readonly Dictionary<int, double> Widths = new Dictionary<int, double>();
        internal readonly Dictionary<int, double> Heights = new Dictionary<int, double>();
        /// <summary>The blocks Range.Delete removed, in order.</summary>
        internal readonly List<ExcelRange> Deletions = new List<ExcelRange>();
        private string _name;
        private string _password;

        public ExcelWorksheet(ExcelWorkbook parent, string name)
        {
            Parent = parent;
            _name = name;
        }

        public ExcelWorkbook Parent { get; }

        public ExcelApplication Application => Parent.Application;

        /// <summary>Sheet names are unique in a workbook, whatever their case.</summary>
        public string Name
        {
            get => _name;
            set
            {
                if (string.IsNullOrWhiteSpace(value) || Parent.Worksheets.Cast<ExcelWorksheet>().Any(s => s != this && string.Equals(s.Name, value, StringComparison.OrdinalIgnoreCase)))
                    throw new COMException("That name is already taken or empty. Try a different one.", unchecked((int)0x800A03EC));
                _name = value;
            }
        }

        /// <summary>xlSheetVisible (-1), xlSheetHidden (0) or xlSheetVeryHidden (2).</summary>
        public int Visible { get; set; } = -1;

        public bool ProtectContents { get; private set; }

        /// <summary>Range["A1:C3"], Range["B:B"], Range["2:4"].</summary>
        public ExcelIndexed<ExcelRange> Range => new ExcelIndexed<ExcelRange>((address, _) => ExcelRange.Parse(this, Convert.ToString(address)));

        /// <summary>Every cell of the sheet; Cells[row, column] is one of them.</summary>
        public ExcelRange Cells => new ExcelRange(this, 1, 1, ExcelRange.MaxRow, ExcelRange.MaxColumn);

        /// <summary>The block from the first to the last cell that holds anything (a value, a formula or a format); A1 when none.</summary>
        public ExcelRange UsedRange => CellMap.Count == 0
            ? new ExcelRange(this, 1, 1, 1, 1)
            : new ExcelRange(this, CellMap.Keys.Min(k => k.Row), CellMap.Keys.Min(k => k.Column), CellMap.Keys.Max(k => k.Row), CellMap.Keys.Max(k => k.Column));

        public ExcelListObjects ListObjects { get; } = new ExcelListObjects();

        /// <summary>The sheet's auto filter (its range and each field's criteria), null when there is none.</summary>
        public ExcelAutoFilter AutoFilter { get; internal set; }

        public bool AutoFilterMode
        {
            get => AutoFilter != null;
            set
            {
                if (!value)
                    AutoFilter = null;
            }
        }

        public ExcelShapes Shapes { get; } = new ExcelShapes();

        public ExcelPageSetup PageSetup { get; } = new ExcelPageSetup();

        /// <summary>The comments of the sheet's cells, row by row.</summary>
        public OfficeCollection<ExcelComment> Comments
        {
            get
            {
                var comments = new OfficeCollection<ExcelComment>();
                foreach (var cell in CellMap.Values.Where(c => c.Comment != null).OrderBy(c => c.Row).ThenBy(c => c.Column))
                    comments.Add(cell.Comment);
                return comments;
            }
        }

        internal ExcelPivotTables PivotTableList { get; } = new ExcelPivotTables();

        internal ExcelChartObjects ChartObjectList { get; } = new ExcelChartObjects();

        /// <summary>PivotTables() is the collection, PivotTables(i) or PivotTables("name") one of them.</summary>
        public object PivotTables(object Index = null) => Index == null ? PivotTableList : (object)PivotTableList.Find(Index);

        /// <summary>ChartObjects() is the collection, ChartObjects(i) or ChartObjects("name") one of them.</summary>
        public object ChartObjects(object Index = null) => Index == null ? ChartObjectList : (object)ChartObjectList.Find(Index);

        public void Activate() => Parent.ActiveSheet = this;

        public void Protect(object Password = null, object DrawingObjects = null, object Contents = null)
        {
            _password = Password as string;
            ProtectContents = true;
        }

        public void Unprotect(object Password = null)
        {
            CheckPassword(_password, Password);
            _password = null;
            ProtectContents = false;
        }

        internal static void CheckPassword(string set, object given)
        {
            if (set != null && set != given as string)
                throw new COMException("The password you supplied is not correct.", unchecked((int)0x800A03EC));
        }

        public void Move(object Before = null, object After = null) => Parent.Worksheets.Place(this, Before, After);

        /// <summary>Removes the sheet; when it was active, the sheet after it (before it, when it was last) becomes active.</summary>
        public void Delete()
        {
            int at = Parent.Worksheets.Cast<ExcelWorksheet>().ToList().IndexOf(this);
            Parent.Worksheets.Remove(this);
            if (Parent.ActiveSheet == this)
                Parent.ActiveSheet = Parent.Worksheets[Math.Min(at + 1, Parent.Worksheets.Count)];
        }

        /// <summary>
        /// A copy "Name (2)" of the cells, widths and heights, placed before or after a sheet of this workbook; it becomes
        /// active. With no position the copy, of the same name, is the one sheet of a new active workbook. Tables,
        /// filters, pivots, charts and shapes stay on the original.
        /// </summary>
        public void Copy(object Before = null, object After = null)
        {
            int n = 2;
            while (Parent.Worksheets.Cast<ExcelWorksheet>().Any(s => string.Equals(s.Name, _name + " (" + n + ")", StringComparison.OrdinalIgnoreCase)))
                n++;
            var copy = Before == null && After == null
                ? Application.Workbooks.Show(new ExcelWorkbook(Application, Application.Workbooks.NextName(), _name)).Worksheets[1]
                : new ExcelWorksheet(Parent, _name + " (" + n + ")");
            foreach (var cell in CellMap.Values)
                copy.CellMap[(cell.Row, cell.Column)] = cell.CopyTo(copy);
            foreach (var width in Widths)
                copy.Widths[width.Key] = width.Value;
            foreach (var height in Heights)
                copy.Heights[height.Key] = height.Value;
            if (copy.Parent == Parent)
            {
                Parent.Worksheets.Place(copy, Before, After);
                Parent.ActiveSheet = copy;
            }
        }

        internal double ColumnWidth(int column) => Widths.TryGetValue(column, out var width) ? width : StandardWidth;

        internal double RowHeight(int row) => Heights.TryGetValue(row, out var height) ? height : StandardHeight;

        /// <summary>
        /// Range.Insert/Delete of as many lines as the range has: a range over whole columns moves the columns right of
        /// it; any other range moves the cells below it in its columns (whole rows: every column). References in formula
        /// text are not adjusted, since formulas are not read here.
        /// </summary>
        internal void ShiftCells(ExcelRange range, bool insert)
        {
            bool columns = range.R1 == 1 && range.R2 == ExcelRange.MaxRow;
            int first = columns ? range.C1 : range.R1, last = columns ? range.C2 : range.R2, n = last - first + 1;
            var moved = new List<ExcelCell>();
            foreach (var cell in CellMap.Values.ToList())
            {
                int line = columns ? cell.Column : cell.Row, across = columns ? cell.Row : cell.Column;
                if (across < (columns ? range.R1 : range.C1) || across > (columns ? range.R2 : range.C2) || line < first)
                    continue;
                CellMap.Remove((cell.Row, cell.Column));
                if (!insert && line <= last)
                    continue;
                if (columns)
                    cell.Column += insert ? n : -n;
                else
                    cell.Row += insert ? n : -n;
                moved.Add(cell);
            }

            foreach (var cell in moved.Where(c => c.Row <= ExcelRange.MaxRow && c.Column <= ExcelRange.MaxColumn))
                CellMap[(cell.Row, cell.Column)] = cell;
            if (columns || (range.C1 == 1 && range.C2 == ExcelRange.MaxColumn))
                _shiftSizes(columns ? Widths : Heights, first, last, insert);
        }

        private static void _shiftSizes(Dictionary<int, double> sizes, int first, int last, bool insert)
        {
            int n = last - first + 1;
            var kept = sizes.Where(s => s.Key < first || insert || s.Key > last).ToList();
            sizes.Clear();
            foreach (var size in kept)
                sizes[size.Key < first ? size.Key : size.Key + (insert ? n : -n)] = size.Value;
        }
    }

    /// <summary>An Excel parameterized property (Range["A1"], Address[false, false], Resize[2, 3]) read with one or two indexes.</summary>
    public sealed class ExcelIndexed<T>
    {
        private readonly Func<object, object, T> _read;
        private readonly Func<string> _text;

        public ExcelIndexed(Func<object, object, T> read, Func<string> text = null)
        {
            _read = read;
            _text = text;
        }

        [IndexerName("Item")]
        public T this[object first] => _read(first, null);

        [IndexerName("Item")]
        public T this[object first, object second] => _read(first, second);

        /// <summary>Read without an index, as Convert.ToString(range.Address) does.</summary>
        public override string ToString() => _text != null ? _text() : base.ToString();
    }
}
