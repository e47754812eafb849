/*
 * Runs excel_ tools in process against an ExcelSession, passing JSON argument text through Ok,
 * Fails, Run or Preview. It then reads the workbook back through App and Sheet to see what truly
 * changed. Ok yields the success text and Fails the error text, as their use shows. Most tests
 * first set a known state, such as a fill, a wrapped row, a shape or a comment. A refused or
 * withheld call then shows up as that state staying put.
 */
using Xunit;

namespace MelnoRia.Tests;

/// <summary>
/// The rules under the excel_ tools, each through the tool that rests on it: colours (ExcelOleColor), addresses
/// (ExcelAddresses), text that stays text (ExcelValueContract), row refits (ExcelFormatContract), property bags
/// (OfficePropertyBag) and which calls wait for the pane's confirmation (OfficeDestructiveness).
/// </summary>
[Collection("Office in process")]
public sealed class ExcelToolRuleTests : IDisposable
{
    /// <summary>
    /// Built fresh for each test, since xUnit makes a new instance per test, and closed in Dispose.
    /// </summary>
    private readonly ExcelSession _excel = new ExcelSession();

    [Theory]
    [InlineData("#FF0000", "#FF0000")]
    [InlineData("navy", "#001F3F")]
    [InlineData(" Clear ", "none")]
    [InlineData("mauve", null)]
    [InlineData("#FFF", null)]
    public void Fill_colours_are_names_or_hex_and_clear_words_remove_the_fill(string colour, string? read)
    {
        // A green fill is set first. After a refused colour, A1 still reads #00FF00.
        _excel.Ok("excel_format", "{\"action\":\"apply\",\"address\":\"A1\",\"fillColor\":\"#00FF00\"}");
        var result = _excel.Run("excel_format", "{\"action\":\"apply\",\"address\":\"A1\",\"fillColor\":\"" + colour + "\"}");

        // Unknown names and three-digit hex fail. A clear word, even padded and capitalised,
        // removes the fill, which then reads back as none.
        Assert.Equal(read != null, result.Success);
        Assert.EndsWith("fillColor=" + (read ?? "#00FF00"), _excel.Ok("excel_format", "{\"action\":\"get\",\"address\":\"A1\"}"));
        if (read == null)
            Assert.StartsWith("colour '" + colour + "' is unknown", result.Error);
    }

    [Theory]
    [InlineData("My Sheet", "'My Sheet'!B2", "My Sheet!B2")]
    [InlineData("It's", "'It''s'!b2", "It's!B2")]
    [InlineData("Q1!Plan", "'Q1!Plan'!B2:B2", "Q1!Plan!B2")]
    [InlineData("Sheet1", "$B$2", "Sheet1!B2")]
    public void Sheet_parts_are_unquoted_and_a_bare_address_is_on_the_active_sheet(string sheet, string address, string described)
    {
        // Sheet1 already exists, so only the other names are created. Activate then makes Sheet1
        // the active sheet, so the bare $B$2 lands there.
        if (sheet != "Sheet1")
            _excel.Ok("excel_worksheet", "{\"action\":\"create\",\"name\":\"" + sheet + "\"}");
        _excel.Sheet.Activate();

        // The reported address drops quotes and doubled quotes and uppercases the cell, and B2:B2
        // collapses to B2. A ! inside quotes stays part of the sheet name.
        Assert.StartsWith("changed=1 address=" + described + " ", _excel.Ok("excel_range", "{\"action\":\"update\",\"address\":\"" + address + "\",\"values\":[[\"v\"]]}"));
        Assert.Equal("v", _excel.App.ActiveWorkbook.Worksheets[sheet].Range["B2"].Value2);
    }

    [Theory]
    [InlineData("Sheet1!", "Invalid range '' on sheet 'Sheet1'")]
    [InlineData("Other!A1", "No sheet named 'Other'. Available: Sheet1")]
    [InlineData("A1:B2:C3", "Invalid range 'A1:B2:C3' on the active sheet")]
    [InlineData("A0", "Invalid range 'A0' on the active sheet")]
    public void Bad_addresses_fail_with_the_part_that_is_wrong(string address, string error)
    {
        // Each error names the wrong part: the empty range after Sheet1!, the missing sheet along
        // with the available ones, a three-part range, and row 0.
        Assert.StartsWith(error, _excel.Fails("excel_range", "{\"action\":\"get\",\"address\":\"" + address + "\"}"));
    }

    [Fact]
    public void After_used_writes_under_the_used_block_in_its_first_column_past_Z()
    {
        _excel.Ok("excel_worksheet", "{\"action\":\"create\",\"name\":\"Wide\"}");
        // The used block is AA2:AB3, so afterUsed writes row 4 starting at the block's first
        // column, AA.
        _excel.Ok("excel_range", "{\"action\":\"update\",\"address\":\"Wide!AA2:AB3\",\"values\":[[\"a\",\"b\"],[\"c\",\"d\"]]}");

        Assert.Equal("changed=1 address=Wide!AA4:AB4 position=afterUsed kind=values rows=1 cols=2",
            _excel.Ok("excel_range", "{\"action\":\"update\",\"address\":\"Wide\",\"position\":\"afterUsed\",\"values\":[[\"e\",\"f\"]]}"));
        Assert.Equal("f", _excel.App.ActiveWorkbook.Worksheets["Wide"].Range["AB4"].Value2);
    }

    [Theory]
    [InlineData("values", "=1+1", "=1+1", false)]
    [InlineData("values", "-x", "-x", false)]
    [InlineData("values", "@name", "@name", false)]
    [InlineData("values", "'quoted", "'quoted", false)]
    [InlineData("values", "2024-03-01", "2024-03-01", false)]
    [InlineData("formulas", "=1+1", "=1+1", true)]
    public void Values_that_look_like_formulas_stay_text_and_formulas_stay_formulas(string kind, string text, string read, bool formula)
    {
        // Text starting with =, -, @ or a quote, and date-like text, all read back unchanged and
        // leave hasFormulas false. Only the formulas key writes a formula.
        _excel.Ok("excel_range", "{\"action\":\"update\",\"address\":\"C2\",\"" + kind + "\":[[\"" + text + "\"]]}");

        Assert.Contains("values=" + read + "\n", _excel.Ok("excel_range", "{\"action\":\"get\",\"address\":\"C2\"}"));
        Assert.Contains("hasFormulas=" + (formula ? "true" : "false"), _excel.Ok("excel_workbook", "{\"action\":\"get\"}"));
    }

    [Theory]
    [InlineData("\"wrapText\":true", "15")]
    [InlineData("\"wrapText\":true,\"rowHeight\":33", "33")]
    [InlineData("\"wrapText\":false", "40")]
    [InlineData("\"columnWidth\":30", "15")]
    [InlineData("\"bold\":true", "40")]
    public void Rows_are_refitted_when_wrapping_shapes_them_unless_a_height_is_given(string properties, string height)
    {
        // A1 starts wrapped at height 40, so a refit shows as a drop to 15.
        _excel.Sheet.Range["A1"].WrapText = true;
        _excel.Sheet.Range["A1"].RowHeight = 40;

        string applied = _excel.Ok("excel_format", "{\"action\":\"apply\",\"address\":\"A1\"," + properties + "}");

        // Turning wrap on, or setting a column width, adds rowAutoFit, so height 15 goes with the
        // suffix. A given rowHeight of 33 replaces the refit, and wrapText false or bold keep 40.
        Assert.Equal(height == "15", applied.EndsWith(",rowAutoFit"));
        Assert.Contains("rowHeight=" + height + "\n", _excel.Ok("excel_format", "{\"action\":\"get\",\"address\":\"A1\"}"));
    }

    [Fact]
    public void Bags_set_the_objects_properties_and_their_preview_changes_nothing()
    {
        // Preview returns the would-do text, and the name check right after it shows the sheet was
        // left alone.
        Assert.Equal("preview only — nothing changed\nwould update worksheet Sheet1: name=Plan",
            _excel.Preview("excel_worksheet", "{\"action\":\"update\",\"name\":\"Sheet1\",\"worksheet\":{\"name\":\"Plan\"},\"preview\":true}"));
        Assert.Equal("Sheet1", _excel.Sheet.Name);

        Assert.Equal("worksheetUpdated=Sheet1 name=Plan", _excel.Ok("excel_worksheet", "{\"action\":\"update\",\"name\":\"Sheet1\",\"worksheet\":{\"name\":\"Plan\"}}"));
        // changed=2 counts the two font properties. The colour is stored with red in the low byte:
        // R=0xC0, G=0, B=0 gives 0xC0 + 0×0x100 + 0×0x10000 = 0x0000C0.
        Assert.Equal("changed=2 address=Plan!A1 italic=true,color=#C00000", _excel.Ok("excel_format", "{\"action\":\"apply\",\"address\":\"Plan!A1\",\"font\":{\"italic\":true,\"color\":\"#C00000\"}}"));
        Assert.Equal(0x0000C0, _excel.Sheet.Range["A1"].Font.Color);
    }

    /// <summary>
    /// The rows are a non-object bag, a denied property, an unknown property, an array value, and a
    /// value the object itself rejects.
    /// </summary>
    [Theory]
    [InlineData("excel_worksheet", "\"action\":\"update\",\"name\":\"Sheet1\",\"worksheet\":5", "worksheet must be an object of worksheet properties")]
    [InlineData("excel_workbook", "\"action\":\"update\",\"workbook\":{\"password\":\"x\"}", "workbook.password is denied.")]
    [InlineData("excel_format", "\"action\":\"apply\",\"address\":\"A1\",\"range\":{\"noSuch\":1}", "range.noSuch is not a property of the range object.")]
    [InlineData("excel_format", "\"action\":\"apply\",\"address\":\"A1\",\"font\":{\"bold\":[true]}", "font.Bold needs a boolean, number or string")]
    [InlineData("excel_format", "\"action\":\"apply\",\"address\":\"A1\",\"font\":{\"size\":\"big\"}", "font.size=big was rejected")]
    public void Bags_refuse_what_the_object_cannot_take(string tool, string args, string error)
    {
        Assert.StartsWith(error, _excel.Fails(tool, "{" + args + "}"));
    }

    [Theory]
    [InlineData("excel_range", "\"action\":\"deleteColumns\",\"address\":\"B1\",\"options\":{\"preview\":false}", true)]
    [InlineData("excel_shape", "\"action\":\"delete\",\"shapeIndex\":1,\"preview\":false", true)]
    [InlineData("excel_comment", "\"action\":\"delete\",\"address\":\"B2\"", true)]
    [InlineData("excel_validation", "\"action\":\"clear\",\"address\":\"B2\"", false)]
    [InlineData("excel_conditionalformat", "\"action\":\"clear\",\"address\":\"B2\"", false)]
    [InlineData("excel_filter", "\"action\":\"clear\",\"address\":\"B2\"", false)]
    public void Deletes_wait_for_the_pane_whatever_the_model_flags_and_clears_run(string tool, string args, bool destructive)
    {
        // A shape and a comment exist first, so the last assertion can show that nothing was
        // removed.
        _excel.Ok("excel_shape", "{\"action\":\"create\",\"shapeType\":\"rect\",\"left\":1,\"top\":1}");
        _excel.Ok("excel_comment", "{\"action\":\"create\",\"address\":\"B2\",\"text\":\"keep\"}");

        var result = _excel.Run(tool, "{" + args + "}");

        Assert.True(result.Success, result.Error);
        // Deletes are held for the pane whether the model sends preview false in options, preview
        // false at top level, or no flag at all. Clears run at once.
        Assert.Equal(destructive, result.RequiresPaneConfirm);
        Assert.Equal(destructive, result.IsPreview);
        // Split('"')[3] is the action value: "action":"deleteColumns" splits into empty, action,
        // :, deleteColumns, and index 3 is then lowercased to deletecolumns.
        Assert.Equal(destructive, result.Data.StartsWith("PANE_CONFIRM: " + tool + " action=" + args.Split('"')[3].ToLowerInvariant() + " removes content"));
        // B2's value of 120, the shape count and the comment are unchanged for every row. Held
        // deletes did not run, and the clears on B2 touched none of these.
        Assert.Equal((120.0, 1, "keep"), (_excel.Sheet.Range["B2"].Value2, _excel.Sheet.Shapes.Count, _excel.Sheet.Range["B2"].Comment.Text()));
    }

    public void Dispose() => _excel.Dispose();
}
