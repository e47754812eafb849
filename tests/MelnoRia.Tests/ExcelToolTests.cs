/*
 * Drives the add-in's excel_ tools against an in-process Excel object model and checks each reply
 * string along with the workbook state behind it. ExcelSession builds the workbook, connects the
 * add-in through ExcelConnect and runs tool calls through OfficeToolExecutor.Execute. Its Ok,
 * Preview and Fails helpers assert the kind of result before the test reads its text. xUnit builds
 * a new ExcelToolTests instance for each test, so every test gets its own session and workbook,
 * and Dispose disconnects it. ExcelChatExportTests instead drives a signed-in Office process
 * through chat and file messages on a shared platform fixture, with the paid flag switched on for
 * the duration of each test.
 */
using System.IO;
using System.Text.Json;
using MelnoRia.AddIn.Common;
using MelnoRia.AddIn.Common.Tools;
using OfficeHost;
using Xunit;

namespace MelnoRia.Tests;

/// <summary>
/// The add-in connected in this process to the Office stand-in's Excel as Office connects it (ExcelConnect.OnConnection
/// with the application), on a workbook of its own: Sheet1 holds Region/Sales with four regions. Tool calls go through
/// OfficeToolExecutor.Execute as the pane sends them; confirmed calls are the pane's Bestätigen (ignorePreview).
/// </summary>
public sealed class ExcelSession : IDisposable
{
    /// <summary>
    /// The same instance that receives OnConnection in the constructor must also receive
    /// OnDisconnection in Dispose.
    /// </summary>
    private readonly ExcelConnect _connect = new ExcelConnect();

    /// <summary>
    /// A static constructor runs once, before the first session is built. The environment variable
    /// is process-wide, so every session and every later test in the process sees this one
    /// directory.
    /// </summary>
    static ExcelSession() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", StandIn.NewDataHome());

    /// <summary>
    /// App is created by its property initializer before this body runs, so Sheet already resolves
    /// here.
    /// </summary>
    public ExcelSession()
    {
        // Rows 1 and 2 (Region/Sales and North/120) already exist in the new workbook. Filling
        // rows 3 to 5 before OnConnection means the add-in sees the four-region sheet (used range
        // A1:B5) from its first moment.
        Sheet.Range["A3:B5"].Value2 = new object[,] { { "South", 80.0 }, { "East", 95.0 }, { "West", 60.0 } };
        // OnConnection and OnDisconnection take this array by ref, so it has to be a variable. An
        // empty array is passed.
        Array custom = new object[0];
        _connect.OnConnection(App, ExtConnectMode.ext_cm_Startup, null!, ref custom);
    }

    public ExcelApplication App { get; } = new ExcelApplication();

    /// <summary>
    /// Worksheets is indexed from 1. The property reads the active workbook on every access, so it
    /// follows whichever workbook is active at the time.
    /// </summary>
    public ExcelWorksheet Sheet => App.ActiveWorkbook.Worksheets[1];

    /// <summary>
    /// confirmed goes to Execute as its last argument, which the session summary describes as the
    /// pane's ignorePreview. The using statement disposes the JsonDocument once Execute returns,
    /// and RootElement is invalid after that.
    /// </summary>
    public OfficeToolExecutionResult Run(string tool, string json, bool confirmed = false)
    {
        using var args = JsonDocument.Parse(json);
        return OfficeToolExecutor.Execute(tool, args.RootElement, null, confirmed);
    }

    /// <summary>A call that must succeed and change (or read) the workbook; its data.</summary>
    public string Ok(string tool, string json, bool confirmed = false)
    {
        var result = Run(tool, json, confirmed);
        // Passing Error as the message puts the tool's own failure text in the test output.
        Assert.True(result.Success, result.Error);
        // A preview counts as a failure here. Its Data, which describes what would have happened,
        // becomes the assertion message.
        Assert.False(result.IsPreview, result.Data);
        return result.Data;
    }

    /// <summary>A call that must come back as a preview; its data.</summary>
    public string Preview(string tool, string json)
    {
        var result = Run(tool, json);
        // Both flags must hold. When Error is null, the message falls back to Data so the output
        // still explains the result.
        Assert.True(result.Success && result.IsPreview, result.Error ?? result.Data);
        return result.Data;
    }

    /// <summary>
    /// Returns Error so that callers can match the tool's exact failure text.
    /// </summary>
    public string Fails(string tool, string json)
    {
        var result = Run(tool, json);
        Assert.False(result.Success, result.Data);
        return result.Error;
    }

    public void Dispose()
    {
        Array custom = new object[0];
        _connect.OnDisconnection(ExtDisconnectMode.ext_dm_HostShutdown, ref custom);
    }
}

/// <summary>One job per excel_ resource: reads come from the workbook, writes change it, previews change nothing.</summary>
[Collection("Office in process")]
public sealed class ExcelToolTests : IDisposable
{
    /// <summary>
    /// The collection attribute keeps these tests from running in parallel with other tests in
    /// "Office in process", since they share the in-process Office.
    /// </summary>
    private readonly ExcelSession _excel = new ExcelSession();

    [Fact]
    public void Workbook_digest_reads_the_sheets_and_update_sets_calculation()
    {
        string digest = _excel.Ok("excel_workbook", "{\"action\":\"get\"}");
        Assert.Contains("name=Book1\nactiveSheet=Sheet1", digest);
        // The digest gives each sheet its used range, row 1 joined with '|', and a type per
        // column.
        Assert.Contains("Sheet1 used=A1:B5 row1=Region|Sales types=text|number", digest);
        _excel.Sheet.Range["A1:B2"].Select();
        // The payload is serialized and parsed again so that selectedValue can be read by name.
        // Cells are joined with tabs and rows with newlines: A1:B2 gives
        // "Region\tSales\nNorth\t120".
        var status = JsonDocument.Parse(JsonSerializer.Serialize(InProcessOffice.ReadOpenItemPayload(new OfficeHostSurface("excel", _excel.App.ActiveWindow, 0)))).RootElement;
        Assert.Equal("Region\tSales\nNorth\t120", status.GetProperty("selectedValue").GetString());

        _excel.Preview("excel_workbook", "{\"action\":\"update\",\"calculation\":\"manual\",\"preview\":true}");
        // After the preview, Calculation still holds its starting value of -4105. The real update
        // at the next line moves it to -4135.
        Assert.Equal(-4105, _excel.App.Calculation);
        Assert.Equal("workbookUpdated calculation=manual protect=True", _excel.Ok("excel_workbook", "{\"action\":\"update\",\"calculation\":\"manual\",\"protect\":true,\"password\":\"pw\"}"));
        Assert.Equal(-4135, _excel.App.Calculation);
        Assert.True(_excel.App.ActiveWorkbook.ProtectStructure);
        // With a wrong password, the unprotect fails and the host's error message is passed
        // through unchanged.
        Assert.Equal("The password you supplied is not correct.", _excel.Fails("excel_workbook", "{\"action\":\"update\",\"protect\":false,\"password\":\"no\"}"));
        // The workbook is saved under a .xlsm name with format 52. Export must still produce
        // Budget.xlsx: the base name is kept and the extension becomes .xlsx. Opening the artifact
        // with Workbooks.Open shows that the file loads as a workbook.
        _excel.App.ActiveWorkbook.SaveAs(Path.Combine(StandIn.NewDataHome(), "Budget.xlsm"), 52);
        Assert.Equal("Budget.xlsx", _excel.App.Workbooks.Open(_excel.Run("excel_workbook", "{\"action\":\"export\"}").ArtifactPaths.Single()).Name);
    }

    [Fact]
    public void Worksheet_create_rename_copy_move_and_hide_show_in_the_list()
    {
        _excel.Preview("excel_worksheet", "{\"action\":\"create\",\"name\":\"Plan\",\"preview\":true}");
        _excel.Ok("excel_worksheet", "{\"action\":\"create\",\"name\":\"Data\",\"position\":\"start\"}");
        // The name lookup ignores case, so "data" finds the sheet created as "Data".
        _excel.Ok("excel_worksheet", "{\"action\":\"rename\",\"name\":\"data\",\"newName\":\"Numbers\"}");
        _excel.Ok("excel_worksheet", "{\"action\":\"copy\",\"name\":\"Sheet1\",\"newName\":\"Backup\"}");
        _excel.Ok("excel_worksheet", "{\"action\":\"move\",\"name\":\"Numbers\",\"position\":\"end\"}");
        _excel.Ok("excel_worksheet", "{\"action\":\"update\",\"name\":\"Backup\",\"visible\":\"veryHidden\",\"freezePanes\":true,\"address\":\"Backup!A2\"}");

        // Data went to the start and was then moved to the end as Numbers, and the copy sits after
        // Sheet1. The very hidden sheet still counts toward sheets=3.
        Assert.Equal("sheets=3\nsheet=Sheet1 visible=true\nsheet=Backup visible=veryHidden\nsheet=Numbers visible=true",
            _excel.Ok("excel_worksheet", "{\"action\":\"list\"}"));
        Assert.Equal("East", _excel.App.ActiveWorkbook.Worksheets["Backup"].Range["A4"].Value2);
        Assert.Equal("$A$2", _excel.App.Selection.Address.ToString());
        // A very hidden sheet can still be exported. The CSV uses CRLF line endings and writes the
        // numbers without formatting.
        var export = _excel.Run("excel_worksheet", "{\"action\":\"export\",\"name\":\"Backup\",\"format\":\"csv\"}");
        Assert.Equal("exported=1 format=csv sheet=Backup name=Backup.csv", export.Data);
        Assert.Equal("Region,Sales\r\nNorth,120\r\nSouth,80\r\nEast,95\r\nWest,60\r\n", File.ReadAllText(export.ArtifactPaths.Single()));
        Assert.Contains("No sheet named 'Plan'", _excel.Fails("excel_worksheet", "{\"action\":\"rename\",\"name\":\"Plan\",\"newName\":\"X\"}"));
    }

    [Fact]
    public void Range_writes_values_and_formulas_and_inserts_and_deletes_rows()
    {
        // Values arrive as strings, and "0.5" reads back as 0.5. The 2x1 array fills C1:C2.
        _excel.Ok("excel_range", "{\"action\":\"update\",\"address\":\"Sheet1!C1:C2\",\"values\":[[\"Share\"],[\"0.5\"]]}");
        // An address without a sheet name resolves on the active sheet.
        _excel.Ok("excel_range", "{\"action\":\"update\",\"address\":\"C3\",\"formulas\":[[\"=B3/B2\"]]}");
        Assert.Equal("address=Sheet1!A1:C3\nvalues=Region\tSales\tShare\nNorth\t120\t0.5\nSouth\t80\t=B3/B2\nformulas=Region\tSales\tShare\nNorth\t120\t0.5\nSouth\t80\t=B3/B2",
            _excel.Ok("excel_range", "{\"action\":\"get\",\"address\":\"Sheet1!A1:C3\"}"));

        // The model spells the actions in camel case; they arrive lower-cased.
        Assert.Equal("insertrows=2 address=Sheet1!A2", _excel.Ok("excel_range", "{\"action\":\"insertRows\",\"address\":\"Sheet1!A2\",\"count\":2}"));
        // Inserting 2 rows at A2 pushes North from row 2 down to row 4 and leaves A2:A3 blank.
        Assert.Equal("North", _excel.Sheet.Range["A4"].Value2);
        Assert.Contains("PANE_CONFIRM:", _excel.Preview("excel_range", "{\"action\":\"deleteRows\",\"address\":\"Sheet1!A2:A3\"}"));
        Assert.Null(_excel.Sheet.Range["A2"].Value2);
        // The confirmed delete removes the two blank rows, so North is back at row 2.
        _excel.Ok("excel_range", "{\"action\":\"deleteRows\",\"address\":\"Sheet1!A2:A3\"}", confirmed: true);
        Assert.Equal("address=Sheet1!A2:B2\nvalues=North\t120\nformulas=North\t120", _excel.Ok("excel_range", "{\"action\":\"get\",\"address\":\"A2:B2\"}"));
        // The rows now run 1 header, 2 North, 3 South, 4 East, 5 West. A3 with count 2 removes
        // rows 3 and 4, so West moves up to A3.
        _excel.Ok("excel_range", "{\"action\":\"deleteRows\",\"address\":\"A3\",\"count\":2}", confirmed: true);
        Assert.Equal("West", _excel.Sheet.Range["A3"].Value2);
        var export = _excel.Run("excel_range", "{\"action\":\"export\",\"address\":\"A1:B2\",\"format\":\"csv\"}");
        Assert.Equal("Region,Sales\r\nNorth,120\r\n", File.ReadAllText(export.ArtifactPaths.Single()));
        // An update that has neither values nor formulas is refused.
        Assert.Contains("exactly one of values= or formulas=", _excel.Fails("excel_range", "{\"action\":\"update\",\"address\":\"A1\"}"));
    }

    [Fact]
    public void Format_apply_is_read_back_by_get_and_preview_changes_nothing()
    {
        _excel.Preview("excel_format", "{\"action\":\"apply\",\"address\":\"Sheet1!A1:B1\",\"bold\":true,\"preview\":true}");
        // After the bold preview, the header still reads bold=false.
        Assert.Contains("bold=false", _excel.Ok("excel_format", "{\"action\":\"get\",\"address\":\"Sheet1!A1:B1\"}"));

        // changed=7 counts the seven properties that were set, and border is reported as
        // border=outline. The apostrophe-grouped format #'##0 reads back as #,##0 on the next get.
        Assert.Equal("changed=7 address=Sheet1!A1:B1 numberFormat,bold,underline,fontSize,fillColor,border=outline,columnWidth",
            _excel.Ok("excel_format", "{\"action\":\"apply\",\"address\":\"Sheet1!A1:B1\",\"numberFormat\":\"#'##0\",\"bold\":true,\"underline\":true,\"fontSize\":14,\"fillColor\":\"#4472C4\",\"border\":\"outline\",\"columnWidth\":20}"));
        // fontName, wrapText and rowHeight were not part of the apply. They report the cells'
        // existing values.
        Assert.Equal("address=Sheet1!A1:B1\nnumberFormat=#,##0\nbold=true\nunderline=true\nfontName=Calibri\nfontSize=14\nwrapText=false\ncolumnWidth=20\nrowHeight=15\nfillColor=#4472C4",
            _excel.Ok("excel_format", "{\"action\":\"get\",\"address\":\"Sheet1!A1:B1\"}"));
        // A1:B2 mixes the bold header row with the plain row 2, so bold is reported as mixed.
        Assert.Contains("bold=mixed", _excel.Ok("excel_format", "{\"action\":\"get\",\"address\":\"Sheet1!A1:B2\"}"));
        Assert.Equal("border must be outline or none.", _excel.Fails("excel_format", "{\"action\":\"apply\",\"address\":\"A1\",\"border\":\"thick\"}"));
    }

    [Fact]
    public void ListObject_create_list_resize_and_unlist_keeping_the_cells()
    {
        // No tableStyle was given, so the reply shows the default TableStyleLight9.
        Assert.Equal("listObjectCreated name=Sales address=Sheet1!A1:B5 tableStyle=TableStyleLight9",
            _excel.Ok("excel_listobject", "{\"action\":\"create\",\"address\":\"Sheet1!A1:B5\",\"name\":\"Sales\"}"));
        // A range that overlaps an existing table is refused, and the error names that table.
        Assert.Contains("Existing name=Sales", _excel.Fails("excel_listobject", "{\"action\":\"create\",\"address\":\"Sheet1!B4:C8\"}"));
        // The name "sales" finds Sales because case is ignored. Shrinking to A1:B4 leaves rows=3,
        // which counts data rows without the header.
        _excel.Ok("excel_listobject", "{\"action\":\"update\",\"name\":\"sales\",\"address\":\"Sheet1!A1:B4\"}");
        Assert.Equal("name=Sales\naddress=$A$1:$B$4\nrows=3", _excel.Ok("excel_listobject", "{\"action\":\"get\",\"name\":\"Sales\"}"));

        // The unconfirmed delete only previews, so the table count stays at 1.
        _excel.Preview("excel_listobject", "{\"action\":\"delete\",\"name\":\"Sales\"}");
        Assert.Equal(1, _excel.Sheet.ListObjects.Count);
        _excel.Ok("excel_listobject", "{\"action\":\"delete\",\"name\":\"Sales\"}", confirmed: true);
        Assert.Equal("listObjects=0\n", _excel.Ok("excel_listobject", "{\"action\":\"list\"}"));
        Assert.Equal("South", _excel.Sheet.Range["A3"].Value2);
    }

    [Fact]
    public void Filter_keeps_the_field_criteria_and_clear_removes_the_filter()
    {
        _excel.Preview("excel_filter", "{\"action\":\"apply\",\"address\":\"Sheet1!A1:B5\",\"field\":2,\"criteria\":\">90\",\"preview\":true}");
        // The preview leaves the sheet without an AutoFilter.
        Assert.False(_excel.Sheet.AutoFilterMode);
        Assert.Equal("autoFilterApplied address=Sheet1!A1:B5 field=2", _excel.Ok("excel_filter", "{\"action\":\"apply\",\"address\":\"Sheet1!A1:B5\",\"field\":2,\"criteria\":\">90\"}"));
        // The criteria are stored under their field number, and the filter range is reported as an
        // absolute address.
        Assert.Equal(">90", _excel.Sheet.AutoFilter.Criteria[2]);
        Assert.Equal("$A$1:$B$5", _excel.Sheet.AutoFilter.Range.Address.ToString());
        // Field 3 lies outside the two-column range, and the host's AutoFilter method error comes
        // back unchanged.
        Assert.Contains("AutoFilter method", _excel.Fails("excel_filter", "{\"action\":\"apply\",\"address\":\"Sheet1!A1:B5\",\"field\":3,\"criteria\":\"x\"}"));

        // A single cell is enough to clear the sheet's filter.
        _excel.Ok("excel_filter", "{\"action\":\"clear\",\"address\":\"Sheet1!A1\"}");
        Assert.False(_excel.Sheet.AutoFilterMode);
    }

    [Fact]
    public void Name_create_update_get_list_and_delete()
    {
        _excel.Ok("excel_name", "{\"action\":\"create\",\"name\":\"Total\",\"address\":\"Sheet1!$B$2:$B$5\"}");
        // RefersTo is stored with a leading '=', so the reply shows "refersTo=" followed by
        // "=Sheet1!...".
        Assert.Equal("nameUpdated=Total refersTo==Sheet1!$B$2:$B$3", _excel.Ok("excel_name", "{\"action\":\"update\",\"name\":\"Total\",\"refersTo\":\"Sheet1!$B$2:$B$3\"}"));
        // The name lookup ignores case.
        Assert.Equal("name=Total\nrefersTo==Sheet1!$B$2:$B$3", _excel.Ok("excel_name", "{\"action\":\"get\",\"name\":\"total\"}"));
        Assert.Equal("names=1\nname=Total refersTo==Sheet1!$B$2:$B$3", _excel.Ok("excel_name", "{\"action\":\"list\"}"));

        _excel.Preview("excel_name", "{\"action\":\"delete\",\"name\":\"Total\"}");
        _excel.Ok("excel_name", "{\"action\":\"delete\",\"name\":\"Total\"}", confirmed: true);
        Assert.Equal("names=0\n", _excel.Ok("excel_name", "{\"action\":\"list\"}"));
        // A get after the confirmed delete fails because the name is gone.
        _excel.Fails("excel_name", "{\"action\":\"get\",\"name\":\"Total\"}");
    }

    [Fact]
    public void Style_create_get_and_apply_to_cells()
    {
        _excel.Preview("excel_style", "{\"action\":\"create\",\"name\":\"Accent\",\"preview\":true}");
        // The preview added nothing, so only the four built-in styles are listed.
        Assert.Equal("styles=4\nname=Normal builtIn=True\nname=Comma builtIn=True\nname=Currency builtIn=True\nname=Percent builtIn=True", _excel.Ok("excel_style", "{\"action\":\"list\"}"));
        // numberFormat travels inside the nested style object, and the reply mentions only that
        // setting.
        Assert.Equal("styleCreated=Accent numberFormat=0.0", _excel.Ok("excel_style", "{\"action\":\"create\",\"name\":\"Accent\",\"fontName\":\"Arial\",\"fontSize\":12,\"bold\":true,\"style\":{\"numberFormat\":\"0.0\"}}"));
        // The lookup ignores case. Bold is printed as "True" here, unlike the lowercase "true" of
        // excel_format.
        Assert.Equal("name=Accent\nfontName=Arial\nfontSize=12\nbold=True", _excel.Ok("excel_style", "{\"action\":\"get\",\"name\":\"accent\"}"));

        _excel.Ok("excel_style", "{\"action\":\"apply\",\"name\":\"Accent\",\"address\":\"Sheet1!B2:B5\"}");
        Assert.Equal("Accent", _excel.Sheet.Range["B2:B5"].Style);
        // Applying an unknown style fails, and so does creating a style whose name already exists.
        _excel.Fails("excel_style", "{\"action\":\"apply\",\"name\":\"Missing\",\"address\":\"Sheet1!B2\"}");
        _excel.Fails("excel_style", "{\"action\":\"create\",\"name\":\"Accent\"}");
    }

    [Fact]
    public void ConditionalFormat_apply_list_and_clear()
    {
        // cellValue needs an operator. expression takes a formula, and fill accepts either a color
        // name or a hex value.
        _excel.Ok("excel_conditionalformat", "{\"action\":\"apply\",\"address\":\"Sheet1!B2:B5\",\"type\":\"cellValue\",\"operator\":\">=\",\"formula1\":\"90\",\"fill\":\"green\"}");
        _excel.Ok("excel_conditionalformat", "{\"action\":\"apply\",\"address\":\"Sheet1!B2:B5\",\"type\":\"expression\",\"formula1\":\"=B2<70\",\"fill\":\"#FFC7CE\"}");
        // Listing B1:B3 finds both rules set on B2:B5 because the ranges overlap. The expression
        // rule keeps the leading '=' of its formula.
        Assert.Equal("conditionalFormats=2 address=Sheet1!B1:B3\nindex=1 type=1 formula1=90\nindex=2 type=2 formula1==B2<70",
            _excel.Ok("excel_conditionalformat", "{\"action\":\"list\",\"address\":\"Sheet1!B1:B3\"}"));
        var first = _excel.Sheet.Range["B2"].FormatConditions.Item(1);
        // The first rule holds operator 7 for ">=" and color 0x008000 for "green", as the tool
        // wrote them.
        Assert.Equal((7, 0x008000), (first.Operator, first.Interior.Color));
        Assert.Equal("operator is required for type=cellValue.", _excel.Fails("excel_conditionalformat", "{\"action\":\"apply\",\"address\":\"B2\",\"type\":\"cellValue\",\"formula1\":\"1\",\"fill\":\"red\"}"));

        _excel.Ok("excel_conditionalformat", "{\"action\":\"clear\",\"address\":\"Sheet1!B2:B5\"}");
        // After clear, the rule count is 0.
        Assert.StartsWith("conditionalFormats=0", _excel.Ok("excel_conditionalformat", "{\"action\":\"list\",\"address\":\"Sheet1!B1:B5\"}"));
    }

    [Fact]
    public void Pivot_create_keeps_its_definition_and_refresh_finds_it_by_name()
    {
        _excel.Preview("excel_pivot", "{\"action\":\"create\",\"sourceAddress\":\"Sheet1!A1:B5\",\"destAddress\":\"Sheet1!E1\",\"preview\":true}");
        // The create preview built no pivot table.
        Assert.Equal("pivotTables=0\n", _excel.Ok("excel_pivot", "{\"action\":\"list\"}"));
        // "Missing" is not a column in the source, yet the call still succeeds. Only Region and
        // Sales are placed.
        _excel.Ok("excel_pivot", "{\"action\":\"create\",\"sourceAddress\":\"Sheet1!A1:B5\",\"destAddress\":\"Sheet1!E1\",\"name\":\"ByRegion\",\"rows\":\"Region\",\"values\":\"Sales, Missing\"}");
        Assert.Equal("pivotTables=1\nsheet=Sheet1 name=ByRegion source=Sheet1!$A$1:$B$5", _excel.Ok("excel_pivot", "{\"action\":\"list\"}"));
        var pivot = (ExcelPivotTable)_excel.Sheet.PivotTables(1);
        // rows= gives Region orientation 1, and values= gives Sales orientation 4.
        Assert.Equal((1, 4), (pivot.PivotFields("Region").Orientation, pivot.PivotFields("Sales").Orientation));

        // The lookup ignores case, and the reply echoes the name as it was given.
        Assert.Equal("pivotRefreshed=byregion", _excel.Ok("excel_pivot", "{\"action\":\"refresh\",\"name\":\"byregion\"}"));
        Assert.Equal("PivotTable 'Other' not found.", _excel.Fails("excel_pivot", "{\"action\":\"refresh\",\"name\":\"Other\"}"));
    }

    [Fact]
    public void Chart_create_update_list_and_delete()
    {
        Assert.Equal("chartCreated name=Trend type=line", _excel.Ok("excel_chart", "{\"action\":\"create\",\"address\":\"Sheet1!A1:B5\",\"chartType\":\"line\",\"name\":\"Trend\",\"left\":200}"));
        // The chart is found by lowercase name. The update changes both the title and the source
        // range.
        _excel.Ok("excel_chart", "{\"action\":\"update\",\"name\":\"trend\",\"title\":\"Sales by region\",\"sourceAddress\":\"Sheet1!A1:B3\"}");
        var chart = (ExcelChartObject)_excel.Sheet.ChartObjects("Trend");
        // line maps to chart type 4, and the source data reads back absolute with a leading '='.
        Assert.Equal((4, "Sales by region", "=Sheet1!$A$1:$B$3", 200.0), (chart.Chart.ChartType, chart.Chart.ChartTitle.Text, chart.Chart.SourceData, chart.Left));

        _excel.Preview("excel_chart", "{\"action\":\"delete\",\"name\":\"Trend\"}");
        // The unconfirmed delete was only a preview, so the chart is still listed.
        Assert.Equal("charts=1\nsheet=Sheet1 name=Trend index=1", _excel.Ok("excel_chart", "{\"action\":\"list\"}"));
        _excel.Ok("excel_chart", "{\"action\":\"delete\",\"name\":\"Trend\"}", confirmed: true);
        Assert.Equal("charts=0\n", _excel.Ok("excel_chart", "{\"action\":\"list\"}"));
        Assert.Equal("chartType must be column|line|bar|pie.", _excel.Fails("excel_chart", "{\"action\":\"create\",\"address\":\"Sheet1!A1:B5\",\"chartType\":\"donut\"}"));
    }

    [Fact]
    public void Shape_create_at_a_cell_update_and_delete()
    {
        // This width fixes where B3 begins, and so the textbox's left=96 in the list. Its top=30
        // is the top of row 3.
        _excel.Sheet.Range["A:A"].ColumnWidth = 16.86;
        Assert.Equal("shapeCreated sheet=Sheet1 shapeIndex=1 type=textbox place=address=Sheet1!B3",
            _excel.Ok("excel_shape", "{\"action\":\"create\",\"shapeType\":\"textbox\",\"text\":\"Note\",\"address\":\"Sheet1!B3\",\"fill\":\"gold\"}"));
        // The oval is placed by coordinates instead of a cell address.
        _excel.Ok("excel_shape", "{\"action\":\"create\",\"shapeType\":\"oval\",\"left\":10,\"top\":20,\"width\":40,\"height\":40}");
        // Shape 1 is the textbox. Bringing it to the front moves it to the last index, so the list
        // shows the oval as shape 1 and the textbox as shape 2.
        _excel.Ok("excel_shape", "{\"action\":\"update\",\"shapeIndex\":1,\"text\":\"Checked\",\"zOrder\":\"front\"}");
        Assert.Equal("sheet=Sheet1 shapes=2\nshape=1 type=autoShape name=AutoShape 2 text= left=10 top=20 w=40 h=40\nshape=2 type=textBox name=TextBox 1 text=Checked left=96 top=30 w=160 h=80",
            _excel.Ok("excel_shape", "{\"action\":\"list\"}"));
        // The textbox is now Shapes[2], and its "gold" fill reads back as 0x008FBF.
        Assert.Equal(0x008FBF, _excel.Sheet.Shapes[2].Fill.ForeColor.RGB);

        _excel.Preview("excel_shape", "{\"action\":\"delete\",\"shapeIndex\":1}");
        // The confirmed delete removes index 1, the oval, so the textbox becomes shape 1 on the
        // next get.
        _excel.Ok("excel_shape", "{\"action\":\"delete\",\"shapeIndex\":1}", confirmed: true);
        Assert.Equal("sheet=Sheet1 shape=1 type=textBox name=TextBox 1\ntext=Checked\nleft=96 top=30 w=160 h=80", _excel.Ok("excel_shape", "{\"action\":\"get\",\"shapeIndex\":1}"));
        // left alone does not place a shape, so the create fails with PLACE_REQUIRED.
        Assert.Contains("PLACE_REQUIRED", _excel.Fails("excel_shape", "{\"action\":\"create\",\"shapeType\":\"rect\",\"left\":5}"));
        // A number sent as a string reads the same on a machine whose decimal separator is a comma.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // CurrentCulture is set to de-DE only for this call. The finally block restores it so the
        // setting does not leak into later code on this thread.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try { _excel.Ok("excel_shape", "{\"action\":\"update\",\"shapeIndex\":1,\"width\":\"10.5\"}"); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        // "10.5" is parsed as ten and a half and not as 105.
        Assert.Equal(10.5, (double)_excel.Sheet.Shapes[1].Width);
    }

    [Fact]
    public void PageSetup_apply_is_read_back_by_get()
    {
        _excel.Preview("excel_pagesetup", "{\"action\":\"apply\",\"orientation\":\"landscape\",\"preview\":true}");
        // After the landscape preview, get still reports portrait, zoom=100% and the starting
        // margins.
        Assert.Equal("sheet=Sheet1 orientation=portrait paperSize=a4 zoom=100%\nprintArea=(none) repeatRows= repeatColumns=\nmargins top=54 bottom=54 left=50.4 right=50.4 centerH=False centerV=False\nheader= footer= printGridlines=False",
            _excel.Ok("excel_pagesetup", "{\"action\":\"get\"}"));
        _excel.Ok("excel_pagesetup", "{\"action\":\"apply\",\"sheet\":\"Sheet1\",\"orientation\":\"landscape\",\"paperSize\":\"letter\",\"fitToWidth\":1,\"fitToHeight\":0,\"printArea\":\"Sheet1!A1:B5\",\"repeatRows\":\"$1:$1\",\"marginLeft\":36,\"centerHorizontally\":true,\"footerText\":\"Q1\",\"printGridlines\":true}");
        // With fitting set, get shows fitToWidth and fitToHeight instead of zoom, and
        // fitToHeight=0 reads back as False. The print area appears without the sheet name. Only
        // the left margin changed.
        Assert.Equal("sheet=Sheet1 orientation=landscape paperSize=letter fitToWidth=1 fitToHeight=False\nprintArea=A1:B5 repeatRows=$1:$1 repeatColumns=\nmargins top=54 bottom=54 left=36 right=50.4 centerH=True centerV=False\nheader= footer=Q1 printGridlines=True",
            _excel.Ok("excel_pagesetup", "{\"action\":\"get\"}"));
        // zoom cannot be combined with either fit setting.
        Assert.Equal("zoom= and fitToWidth=/fitToHeight= are mutually exclusive.", _excel.Fails("excel_pagesetup", "{\"action\":\"apply\",\"zoom\":80,\"fitToHeight\":1}"));
    }

    [Fact]
    public void Validation_apply_get_and_clear()
    {
        _excel.Preview("excel_validation", "{\"action\":\"apply\",\"address\":\"Sheet1!C2:C5\",\"type\":\"list\",\"formula1\":\"Yes, No\",\"preview\":true}");
        // Before any apply, every field of the validation is empty.
        Assert.Equal("address=Sheet1!C2\ntype=\nformula1=\nformula2=", _excel.Ok("excel_validation", "{\"action\":\"get\",\"address\":\"Sheet1!C2\"}"));
        _excel.Ok("excel_validation", "{\"action\":\"apply\",\"address\":\"Sheet1!C2:C5\",\"type\":\"list\",\"formula1\":\"Yes, No\"}");
        // C4 lies inside C2:C5. The list source "Yes, No" is stored without the space, as
        // "Yes,No".
        Assert.Equal("address=Sheet1!C4\ntype=3\nformula1=Yes,No\nformula2=", _excel.Ok("excel_validation", "{\"action\":\"get\",\"address\":\"Sheet1!C4\"}"));
        // Applying again replaces the list rule with a whole-number rule between 1 and 10.
        _excel.Ok("excel_validation", "{\"action\":\"apply\",\"address\":\"Sheet1!C2:C5\",\"type\":\"whole\",\"operator\":\"between\",\"formula1\":\"1\",\"formula2\":\"10\"}");
        Assert.Equal("address=Sheet1!C2\ntype=1\nformula1=1\nformula2=10", _excel.Ok("excel_validation", "{\"action\":\"get\",\"address\":\"Sheet1!C2\"}"));
        // Only list, whole, decimal and textLength are accepted.
        Assert.Equal("type must be list|whole|decimal|textLength.", _excel.Fails("excel_validation", "{\"action\":\"apply\",\"address\":\"C2\",\"type\":\"date\",\"formula1\":\"1\"}"));

        _excel.Ok("excel_validation", "{\"action\":\"clear\",\"address\":\"Sheet1!C2:C5\"}");
        Assert.Contains("type=\n", _excel.Ok("excel_validation", "{\"action\":\"get\",\"address\":\"Sheet1!C5\"}"));
    }

    [Fact]
    public void Comment_create_update_list_and_delete()
    {
        _excel.Ok("excel_comment", "{\"action\":\"create\",\"address\":\"Sheet1!B3\",\"text\":\"Check this\"}");
        // A two-cell address puts the comment on its first cell, so the list shows A2.
        _excel.Ok("excel_comment", "{\"action\":\"create\",\"address\":\"Sheet1!A2:B2\",\"text\":\"First\"}");
        _excel.Ok("excel_comment", "{\"action\":\"update\",\"address\":\"Sheet1!B3\",\"text\":\"Checked\"}");
        // A2 is listed before B3 even though B3 was commented first.
        Assert.Equal("comments=2\naddress=A2 text=First\naddress=B3 text=Checked", _excel.Ok("excel_comment", "{\"action\":\"list\"}"));

        _excel.Preview("excel_comment", "{\"action\":\"delete\",\"address\":\"Sheet1!B3\"}");
        // The delete above was only a preview, so the comment is still there.
        Assert.Equal("address=Sheet1!B3\ntext=Checked", _excel.Ok("excel_comment", "{\"action\":\"get\",\"address\":\"Sheet1!B3\"}"));
        _excel.Ok("excel_comment", "{\"action\":\"delete\",\"address\":\"Sheet1!B3\"}", confirmed: true);
        Assert.Equal("address=Sheet1!B3\ncomment=<none>", _excel.Ok("excel_comment", "{\"action\":\"get\",\"address\":\"Sheet1!B3\"}"));
        // An update without text is refused.
        Assert.Equal("text is required for excel_comment action=update.", _excel.Fails("excel_comment", "{\"action\":\"update\",\"address\":\"B3\"}"));
    }

    public void Dispose() => _excel.Dispose();
}

/// <summary>An xlsx export that the platform's chat asks for runs in the Office stand-in's pane on its Excel; the pane's
/// file.open of the exported file opens it as a second workbook.</summary>
[Collection("Platform")]
public sealed class ExcelChatExportTests : IDisposable
{
    private readonly PlatformFixture _platform;

    /// <summary>
    /// The fixture is shared by the Platform collection. Each test runs with paid switched on here
    /// and off again in Dispose.
    /// </summary>
    public ExcelChatExportTests(PlatformFixture platform)
    {
        _platform = platform;
        _platform.Test("paid", "{\"paid\":true}");
    }

    [Fact]
    public void A_range_exported_as_xlsx_holds_its_values_and_file_open_opens_it_as_a_second_workbook()
    {
        var dataHome = StandIn.NewDataHome();
        using var office = _platform.SignedInOffice("excel", dataHome);
        // Every pane gets each page message, so after file.open (a second window, a second pane) a call runs twice.
        string Tool(string tool, string args)
        {
            // The tool name and JSON arguments go out as one chat prompt. The call waits for the
            // first chat.event whose payload string contains "toolResult", and that payload is
            // itself JSON that gets parsed again.
            office.Send(JsonSerializer.Serialize(new { type = "chat.send", prompt = tool + " " + args }));
            var result = office.Next("chat.event", e => e.GetProperty("payload").GetString()!.Contains("\"toolResult\""));
            var payload = JsonDocument.Parse(result.GetProperty("payload").GetString()!).RootElement;
            Assert.Equal(tool, payload.GetProperty("toolName").GetString());
            return payload.GetProperty("data").GetString()!;
        }

        var exported = Tool("excel_range", "{\"action\":\"export\",\"address\":\"Sheet1!A2:B2\",\"format\":\"xlsx\"}");
        Assert.StartsWith("exported=1 format=xlsx address=Sheet1!A2:B2 name=range.xlsx\nfileId=", exported);
        // The file id is the first space-separated token on the reply's second line, after
        // "fileId=".
        var fileId = exported.Split('\n')[1].Split(' ')[0].Substring("fileId=".Length);
        office.Send(JsonSerializer.Serialize(new { type = "file.open", fileId }));
        Assert.Equal("range.xlsx", office.Next("file.opened").GetProperty("fileName").GetString());
        // Waiting for the new window's host.info comes before the log is read and before the next
        // tool call.
        office.Next("host.info"); // the pane the add-in gives the new window
        var log = File.ReadAllText(Directory.GetFiles(Path.Combine(dataHome, "RalvaLix", "MelnoRia", "logs")).Single());
        // The log line for the download gives the local path after "->".
        var local = System.Text.RegularExpressions.Regex.Match(log, $"file.open downloaded fileId={fileId} bytes=[0-9]+ -> (.+)").Groups[1].Value.Trim();
        // The downloaded file is loaded as XML. Its cell elements hold only A2:B2, North and 120,
        // without the header row.
        Assert.Equal(new[] { "North", "120" }, System.Xml.Linq.XElement.Load(local).Descendants("cell").Select(c => c.Value));

        // Book1's A1:B1 holds Region and Sales; the opened workbook is the active one.
        Assert.Equal("address=Sheet1!A1:B1\nvalues=North\t120\nformulas=North\t120",
            Tool("excel_range", "{\"action\":\"get\",\"address\":\"Sheet1!A1:B1\"}"));
        // ":quit" ends the process, and WaitForExit holds the test until it has exited.
        office.Send(":quit");
        office.WaitForExit();
    }

    public void Dispose() => _platform.Test("paid", "{\"paid\":false}");
}
