/*
 * Drives the add-in's powerpoint_ tools end to end against a PowerPointApplication in this
 * process. PowerPointHost connects the add-in to that application as Office does at startup, after
 * pointing XDG_DATA_HOME at a temp folder, and sends each tool call through
 * OfficeToolExecutor.Execute with the name prefixed by powerpoint_. Its Ok, Failure and Preview
 * helpers check each result's success and preview flags and return its data or error text.
 * PowerPointToolTests creates a new host for every test, checks both the text a tool answers and
 * the deck it leaves behind, and disconnects the add-in in Dispose.
 */
using System.Drawing;
using System.IO;
using System.Text.Json;
using MelnoRia.AddIn.Common;
using MelnoRia.AddIn.Common.Tools;
using OfficeHost;
using Xunit;

namespace MelnoRia.Tests;

/// <summary>
/// The add-in connected to the Office stand-in's PowerPoint in this process as Office connects it (OnConnection with
/// the application), per-user files in a temp folder. Tool calls go through OfficeToolExecutor.Execute as the pane
/// makes them. The executor reads the host from process-wide state and the per-user folder is the process's
/// XDG_DATA_HOME, so in-process Office tests share one collection that runs alone, after the others.
/// </summary>
public sealed class PowerPointHost : IDisposable
{
    /// <summary>
    /// Created once per test process and shared by every host, so all tests write per-user files
    /// into the same uniquely named temp directory that NewDataHome creates.
    /// </summary>
    private static readonly string DataHome = StandIn.NewDataHome();
    private readonly PowerPointConnect _connect = new PowerPointConnect();

    public PowerPointHost()
    {
        // Set before OnConnection, so the per-user folder already points at DataHome when the
        // add-in connects; Dispose does not restore the old value.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        App = new PowerPointApplication();
        // OnConnection takes its custom array by ref, so an empty object array has to be passed as
        // a variable; the add-in instance argument is given as null.
        Array custom = new object[0];
        _connect.OnConnection(App, ExtConnectMode.ext_cm_Startup, null!, ref custom);
    }

    public PowerPointApplication App { get; }

    public PowerPointPresentation Deck => App.ActivePresentation;

    /// <summary>
    /// Parses the argument text into a JsonElement and passes null as the third argument;
    /// ignorePreview goes through unchanged, so a call that would otherwise answer with a preview
    /// runs for real.
    /// </summary>
    public static OfficeToolExecutionResult Run(string tool, string json, bool ignorePreview = false) =>
        OfficeToolExecutor.Execute("powerpoint_" + tool, JsonDocument.Parse(json).RootElement, null, ignorePreview);

    /// <summary>A call that must succeed as a real (not preview) result; its data.</summary>
    public static string Ok(string tool, string json, bool ignorePreview = false)
    {
        var result = Run(tool, json, ignorePreview);
        // The error text is the assertion message, so a failing call shows why it failed.
        Assert.True(result.Success, result.Error);
        // A preview answer counts as a failure here, and its data becomes the message.
        Assert.False(result.IsPreview, result.Data);
        return result.Data;
    }

    public static string Failure(string tool, string json)
    {
        // Expects the call to fail; if it succeeds, its data becomes the assertion message, and
        // otherwise the error text is returned.
        var result = Run(tool, json);
        Assert.False(result.Success, result.Data);
        return result.Error;
    }

    public static string Preview(string tool, string json)
    {
        var result = Run(tool, json);
        // Requires both flags, so a real change is rejected as well as a failure; error and data
        // are joined because either one may explain the outcome.
        Assert.True(result.Success && result.IsPreview, result.Error + result.Data);
        return result.Data;
    }

    /// <summary>A file the pane downloaded for fileId, as the tool call then carries it.</summary>
    public static string Inbound(string path) => $"\"fileId\":\"f1\",\"_tempPath\":{JsonSerializer.Serialize(path)}";

    public void Dispose()
    {
        Array custom = new object[0];
        // Disconnects as a host shutdown would, again with an empty custom array passed by ref.
        _connect.OnDisconnection(ExtDisconnectMode.ext_dm_HostShutdown, ref custom);
    }
}

/// <summary>
/// Tests in this collection run one at a time and never alongside other collections, because they
/// share the executor's process-wide host and XDG_DATA_HOME.
/// </summary>
[CollectionDefinition("Office in process", DisableParallelization = true)]
public sealed class OfficeInProcessCollection
{
}

/// <summary>One job per powerpoint_ resource, on the stand-in's presentation (two slides: title and body).</summary>
[Collection("Office in process")]
public sealed class PowerPointToolTests : IDisposable
{
    /// <summary>
    /// xUnit builds a class instance for each test, so every test gets a newly connected
    /// application and its deck.
    /// </summary>
    private readonly PowerPointHost _host = new PowerPointHost();

    private static string Ok(string tool, string json, bool ignorePreview = false) => PowerPointHost.Ok(tool, json, ignorePreview);

    [Fact]
    public void Presentation_digest_lists_the_slides_and_update_sets_the_page_size()
    {
        string digest = Ok("presentation", "{\"action\":\"get\"}");
        Assert.Contains("slides=2", digest);
        Assert.Contains("s1 title=Quarterly review placeholders=title,body hasNotes=false", digest);
        Assert.Contains("theme primary=#44546A accent=#4472C4 background=#FFFFFF secondary=#000000 heading=Calibri Light body=Calibri", digest);

        // A preview must leave the deck untouched, and the next line confirms this: the slide
        // width is still 960.
        PowerPointHost.Preview("presentation", "{\"action\":\"update\",\"orientation\":\"portrait\",\"preview\":true}");
        Assert.Equal(960f, _host.Deck.PageSetup.SlideWidth);
        Assert.Equal("presentationUpdated orientation=portrait, width=600",
            Ok("presentation", "{\"action\":\"update\",\"orientation\":\"portrait\",\"width\":600}"));
        Assert.Equal((600f, 720f), (_host.Deck.PageSetup.SlideWidth, _host.Deck.PageSetup.SlideHeight));
    }

    [Fact]
    public void Slide_create_update_and_move_show_in_the_list()
    {
        // Creating after slide 1 gives the new slide index 2 and pushes the former second slide to
        // 3; layoutIndex 3 selects the layout named Title Only.
        Assert.Equal("slideCreated index=2 position=after", Ok("slide", "{\"action\":\"create\",\"position\":\"after\",\"index\":1,\"layoutIndex\":3}"));
        Assert.Equal("Title Only", _host.Deck.Slides[2].CustomLayout.Name);
        // Index 3 is now the former second slide; its notes and hidden flag show up in the get and
        // list output below.
        Ok("slide", "{\"action\":\"update\",\"index\":3,\"notes\":\"Say hello\",\"hidden\":true}");
        // Get puts index, title, the text of all shapes and the notes on separate lines, and the
        // text field spans both of the slide's shapes.
        Assert.Equal("index=3\ntitle=Next steps\ntext=Next steps\nOpen two new regions.\nnotes=Say hello", Ok("slide", "{\"action\":\"get\",\"index\":3}"));
        // After the move, Next steps comes first, the title slide second and the created slide
        // last, with an empty title.
        Assert.Equal("slideMoved from=3 to=1 position=start", Ok("slide", "{\"action\":\"move\",\"index\":3,\"position\":\"start\"}"));
        Assert.Equal("slides=3\ns1 title=Next steps hidden=True\ns2 title=Quarterly review hidden=False\ns3 title= hidden=False",
            Ok("slide", "{\"action\":\"list\"}"));
    }

    [Fact]
    public void Content_update_group_and_ungroup_change_the_slide()
    {
        // chars=8 is the length of "Go north", which is written to shape 2 of slide 2.
        Assert.Equal("changed=1 slide=2 shape=2 chars=8", Ok("content", "{\"action\":\"update\",\"index\":2,\"shapeIndex\":2,\"text\":\"Go north\"}"));
        // Bullet.Visible reads 0 after the update, so the new text has no bullet.
        Assert.Equal(0, _host.Deck.Slides[2].Shapes[2].TextFrame.TextRange.ParagraphFormat.Bullet.Visible);
        Assert.Equal("slide=2 shapes=2\nshape=1 text=Next steps\nshape=2 text=Go north", Ok("content", "{\"action\":\"get\",\"index\":2}"));

        // The group gets the name Group 3, numbered after the two shapes it takes in.
        Assert.Equal("shapesGrouped slide=2 name=Group 3", Ok("content", "{\"action\":\"group\",\"index\":2,\"shapeIndices\":[1,2]}"));
        // Once both shapes sit inside the group, the content get counts no shapes at all.
        Assert.Equal("slide=2 shapes=0\n", Ok("content", "{\"action\":\"get\",\"index\":2}"));
        // Ungrouping shape 1, now the group, brings back both shapes with their text and order.
        Ok("content", "{\"action\":\"ungroup\",\"index\":2,\"shapeIndex\":1}");
        Assert.Equal("slide=2 shapes=2\nshape=1 text=Next steps\nshape=2 text=Go north", Ok("content", "{\"action\":\"get\",\"index\":2}"));
    }

    [Fact]
    public void Pane_read_takes_the_title_and_every_text_box_of_the_current_slide()
    {
        // Adds a third text box to slide 1, so the read has to reach beyond the placeholders.
        _host.Deck.Slides[1].Shapes.AddTextbox(1, 10, 500, 200, 30).TextFrame.TextRange.Text = "See appendix";
        // Serialising and reparsing the payload allows its properties to be read by JSON name.
        var read = JsonDocument.Parse(JsonSerializer.Serialize(InProcessOffice.ReadOpenItemPayload())).RootElement;
        // The title is expected in currentSlideText, and the body text followed by the new box's
        // text, joined by a newline, in allSlidesText.
        Assert.Equal(("Quarterly review", "Sales grew by twelve percent.\nSee appendix"),
            (read.GetProperty("currentSlideText").GetString(), read.GetProperty("allSlidesText").GetString()));
    }

    [Fact]
    public void Format_sets_font_geometry_fill_and_line()
    {
        // changed=7 counts the seven settings, and the nested font name is reported last as
        // name=Arial.
        Assert.Equal("changed=7 slide=1 shape=1 bold=True,fontSize=40,fontColor=#00FF00,left=5,fill=none,line=#0000FF,name=Arial",
            Ok("format", "{\"action\":\"apply\",\"index\":1,\"shapeIndex\":1,\"bold\":true,\"fontSize\":40,\"fontColor\":\"#00FF00\",\"left\":5,\"fill\":\"none\",\"line\":\"#0000FF\",\"font\":{\"name\":\"Arial\"}}"));
        var shape = _host.Deck.Slides[1].Shapes[1];
        var font = shape.TextFrame.TextRange.Font;
        // Bold reads -1, Office's true value, and the colour is compared as an RGB integer.
        Assert.Equal((-1, 40d, 0x00FF00, "Arial"), (font.Bold, font.Size, font.Color.RGB, font.Name));
        // The line colour 0xFF0000 is #0000FF with its bytes reversed, because Office RGB integers
        // keep red in the low byte; a visible line reads -1.
        Assert.Equal((5f, 5, -1, 0xFF0000), (shape.Left, shape.Fill.Type, shape.Line.Visible, shape.Line.ForeColor.RGB));
    }

    [Fact]
    public void Image_goes_in_below_the_body_is_listed_and_removed_on_confirm()
    {
        // The render tool exports slide 1 only to provide a PNG file to insert.
        string png = PowerPointHost.Run("render", "{\"action\":\"export\",\"slide\":1}").ArtifactPaths[0];
        // The picture becomes shape 3, after the two placeholders, and is placed below the body
        // placeholder.
        Assert.Equal("imageCreated slide=1 shape=Picture 3 place=below placeholder:body",
            Ok("image", "{\"action\":\"create\",\"index\":1,\"path\":" + JsonSerializer.Serialize(png) + ",\"position\":\"below\",\"placeholder\":\"body\",\"width\":96}"));
        var picture = _host.Deck.Slides[1].Shapes[3];
        // Left 66 is the body's left edge. Top is the body's top 144 plus its height 343 plus a
        // 12-point gap. Width is the requested 96, and height 405 is not given in the call.
        Assert.Equal((66f, 144f + 343f + 12f, 96f, 405f), (picture.Left, picture.Top, picture.Width, picture.Height));
        // The list counts pictures only, so the placeholders are left out.
        Assert.Equal("slide=1 pictures=1\nshape=3 name=Picture 3 type=13", Ok("image", "{\"action\":\"list\",\"index\":1}"));

        // Without ignorePreview the delete would answer with a preview, and Ok would reject it.
        Ok("image", "{\"action\":\"delete\",\"index\":1,\"shapeIndex\":3}", ignorePreview: true);
        Assert.Equal("slide=1 pictures=0\n", Ok("image", "{\"action\":\"list\",\"index\":1}"));
    }

    [Fact]
    public void Shape_create_update_and_get_on_slides_and_layouts()
    {
        // The rectangle goes below the title placeholder and becomes shape 3, after the two
        // placeholders.
        Assert.Equal("shapeCreated slide=1 shapeIndex=3 type=rect place=below placeholder:title fill=#FF0000",
            Ok("shape", "{\"action\":\"create\",\"index\":1,\"shapeType\":\"rect\",\"position\":\"below\",\"placeholder\":\"title\",\"text\":\"Box\",\"fill\":\"#FF0000\"}"));
        // A line is accepted with a negative height: the list later shows it at top 5 with height
        // 5, so it rises from y 10 to y 5.
        Ok("shape", "{\"action\":\"create\",\"index\":1,\"shapeType\":\"line\",\"left\":10,\"top\":10,\"width\":100,\"height\":-5,\"endArrow\":\"triangle\"}");
        // The connector joins shape 1 to shape 3 and becomes shape 5, after the line at 4.
        Assert.Equal("shapeCreated slide=1 shapeIndex=5 type=connector place=connector 1->3 (straight)",
            Ok("shape", "{\"action\":\"create\",\"index\":1,\"shapeType\":\"connector\",\"fromShapeIndex\":1,\"toShapeIndex\":3,\"connectorType\":\"straight\"}"));
        var shapes = _host.Deck.Slides[1].Shapes;
        // The connector's end is attached to the rectangle itself, checked by reference.
        Assert.Same(shapes[3], shapes[5].ConnectorFormat.EndConnectedShape);
        // endArrow triangle is stored as arrowhead style 2.
        Assert.Equal(2, shapes[4].Line.EndArrowheadStyle);

        // zOrder back moves the rectangle behind the placeholders, so it becomes shape 1 and the
        // placeholders shift to 2 and 3, as the list below shows.
        Ok("shape", "{\"action\":\"update\",\"index\":1,\"shapeIndex\":3,\"zOrder\":\"back\",\"shape\":{\"rotation\":45},\"font\":{\"size\":30}}");
        // top=146 is the title's top 29 plus its height 105 plus the same 12-point gap the picture
        // got below the body.
        Assert.Equal("slide=1 shape=1 type=autoShape\ntext=Box\nleft=66 top=146 w=200 h=100 rotation=45", Ok("shape", "{\"action\":\"get\",\"index\":1,\"shapeIndex\":1}"));
        Assert.Equal("slide=1 shapes=5\nshape=1 type=autoShape text=Box left=66 top=146 w=200 h=100\n" +
            "shape=2 type=placeholder text=Quarterly review left=66 top=29 w=828 h=105\nshape=3 type=placeholder text=Sales grew by twelve percent. left=66 top=144 w=828 h=343\n" +
            "shape=4 type=line text= left=10 top=5 w=100 h=5\nshape=5 type=autoShape text= left=0 top=0 w=10 h=10",
            Ok("shape", "{\"action\":\"list\",\"index\":1}"));

        // design and layout address layout 4 of the first design instead of a slide, so the text
        // box goes onto that layout.
        Ok("shape", "{\"action\":\"create\",\"design\":1,\"layout\":4,\"shapeType\":\"textbox\",\"left\":0,\"top\":0,\"text\":\"Draft\"}");
        // A text box created without a size gets 200 by 100, the same as the rectangle.
        Assert.Equal("design=1 layout=4 shapes=1\nshape=1 type=textBox text=Draft left=0 top=0 w=200 h=100", Ok("shape", "{\"action\":\"list\",\"design\":1,\"layout\":4}"));
    }

    [Fact]
    public void Master_lists_designs_and_applies_a_layout_and_a_template()
    {
        // StartsWith is used because the theme line goes on with values the presentation test
        // already checks.
        Assert.StartsWith("designs=1\ndesign=1 name=Office Theme layouts=4\n  layout=1 name=Title Slide\n  layout=2 name=Title and Content\n  layout=3 name=Title Only\n  layout=4 name=Blank\ntheme primary=#44546A",
            Ok("master", "{\"action\":\"list\"}"));
        // The lower-case name blank selects the layout named Blank.
        Assert.Equal("layoutApplied slide=2 layout=blank", Ok("master", "{\"action\":\"apply\",\"slide\":2,\"layoutName\":\"blank\"}"));
        Assert.Equal("Blank", _host.Deck.Slides[2].CustomLayout.Name);

        // A second presentation serves as the template; its design name, fifth theme colour and
        // heading font are changed so the effect of applying it shows up in the list.
        var template = _host.App.Presentations.Add(false);
        template.Designs[1].Name = "Harbour";
        template.SlideMaster.Theme.ThemeColorScheme.Colors(5).RGB = 0x336699;
        template.SlideMaster.Theme.ThemeFontScheme.MajorFont[1].Name = "Georgia";
        // Saved in its own new temp folder, away from DataHome.
        string path = Path.Combine(StandIn.NewDataHome(), "Harbour.potx");
        template.SaveCopyAs(path);
        template.Close();
        Assert.Equal("templateApplied slide=1", Ok("master", "{\"action\":\"apply\",\"slide\":1,\"templatePath\":" + JsonSerializer.Serialize(path) + "}"));
        string list = Ok("master", "{\"action\":\"list\"}");
        Assert.Contains("design=1 name=Harbour layouts=4", list);
        // Colour 0x336699 appears as accent #996633 because of the reversed byte order; primary,
        // background, secondary and the body font keep their values.
        Assert.Contains("theme primary=#44546A accent=#996633 background=#FFFFFF secondary=#000000 heading=Georgia body=Calibri", list);
    }

    [Fact]
    public void Section_create_rename_and_delete_with_its_slides()
    {
        // The section starts before slide 2, so the deck splits into the default section and Plan.
        Assert.Equal("sectionCreated name=Plan beforeSlide=2", Ok("section", "{\"action\":\"create\",\"name\":\"Plan\",\"slide\":2}"));
        // Sections are addressed by 1-based index, so Plan is section 2.
        Ok("section", "{\"action\":\"rename\",\"index\":2,\"newName\":\"Next\"}");
        Assert.Equal("sections=2\n#1 name=Default Section firstSlide=1 slides=1\n#2 name=Next firstSlide=2 slides=1", Ok("section", "{\"action\":\"list\"}"));

        // Deleting with slides also removes the section's only slide, and ignorePreview lets the
        // deletion run instead of a preview.
        Assert.Equal("sectionDeleted #2 withSlides=true (removed 1 slide(s))", Ok("section", "{\"action\":\"delete\",\"index\":2,\"withSlides\":true}", ignorePreview: true));
        Assert.Equal("slides=1\ns1 title=Quarterly review hidden=False", Ok("slide", "{\"action\":\"list\"}"));
        Assert.Equal("sections=1\n#1 name=Default Section firstSlide=1 slides=1", Ok("section", "{\"action\":\"list\"}"));
    }

    [Fact]
    public void Table_create_fill_and_update_cells()
    {
        // values fills the table row by row, and the reply reports rows x cols and the absolute
        // position.
        Assert.Equal("tableCreated slide=2 shape=Table 3 size=2x3 place=absolute left=10 top=300",
            Ok("table", "{\"action\":\"create\",\"index\":2,\"rows\":2,\"cols\":3,\"left\":10,\"top\":300,\"values\":[[\"Region\",\"Q1\",\"Q2\"],[\"North\",\"4\",\"5\"]]}"));
        // row and column are 1-based: row 2, column 3 is North's Q2 cell.
        Ok("table", "{\"action\":\"update\",\"index\":2,\"shapeIndex\":3,\"row\":2,\"column\":3,\"text\":\"6\"}");
        // Get returns the cells separated by tabs, one table row per line.
        Assert.Equal("slide=2 shape=3 table=2x3\nRegion\tQ1\tQ2\nNorth\t4\t6", Ok("table", "{\"action\":\"get\",\"index\":2,\"shapeIndex\":3}"));
        // A grid smaller than the table overwrites only the cells it covers: Area replaces Region,
        // South and 1 replace North and 4, and Q1, Q2 and 6 stay.
        Ok("table", "{\"action\":\"update\",\"index\":2,\"shapeIndex\":3,\"values\":[[\"Area\"],[\"South\",\"1\"]]}");
        Assert.Equal("slide=2 shape=3 table=2x3\nArea\tQ1\tQ2\nSouth\t1\t6", Ok("table", "{\"action\":\"get\",\"index\":2,\"shapeIndex\":3}"));
        // The presentation digest counts the table and names the tool that handles it.
        Assert.Contains("tables=1 (powerpoint_table)", Ok("presentation", "{\"action\":\"get\"}"));
    }

    [Fact]
    public void Chart_create_keeps_its_data_and_update_retitles_it()
    {
        // The chart is placed to the right of shape 1 and becomes shape 3.
        Assert.Equal("chartCreated slide=2 shapeIndex=3 type=pie place=right shapeIndex=1",
            Ok("chart", "{\"action\":\"create\",\"index\":2,\"chartType\":\"pie\",\"position\":\"right\",\"shapeIndex\":1,\"values\":[[\"Region\",\"Sales\"],[\"North\",\"120\"],[\"South\",\"n/a\"]],\"title\":\"Share\"}"));
        var chart = _host.Deck.Slides[2].Shapes[3].Chart;
        var sheet = chart.ChartData.Workbook.Worksheets[1];
        // Pie maps to chart type 5, and the source range A1:B3 covers the header row plus two data
        // rows.
        Assert.Equal((5, "='Sheet1'!$A$1:$B$3", 2), (chart.ChartType, chart.SourceData, chart.PlotBy));
        // Numeric text is stored as the number 120.0, while n/a stays text.
        Assert.Equal((120.0, "n/a"), (sheet.Cells[2, 2].Value, sheet.Cells[3, 2].Value));

        // The smaller data set replaces the old one and clears the leftover row, so B3 reads null
        // afterwards.
        Ok("chart", "{\"action\":\"update\",\"index\":2,\"shapeIndex\":3,\"title\":\"Share 2025\",\"values\":[[\"Region\",\"Sales\"],[\"East\",\"7\"]]}");
        Assert.Equal((7.0, null), (sheet.Cells[2, 2].Value, sheet.Cells[3, 2].Value));
        Assert.Equal("charts=1\nshapeIndex=3 title=Share 2025", Ok("chart", "{\"action\":\"list\",\"index\":2}"));
    }

    [Fact]
    public void Render_writes_one_picture_per_slide_of_the_size_asked()
    {
        // Exports slides 1 through 2 at the requested pixel size.
        var result = PowerPointHost.Run("render", "{\"action\":\"export\",\"from\":1,\"to\":2,\"width\":1280,\"height\":720}");
        Assert.True(result.Success, result.Error);
        Assert.StartsWith("exported=2 size=1280x720 ", result.Data);
        Assert.Contains("slide=2 title=\"Next steps\" bytes=", result.Data);
        // Each file name carries the slide number zero-padded to three digits.
        Assert.Equal(new[] { "slide-001.png", "slide-002.png" }, result.ArtifactPaths.Select(Path.GetFileName));
        // The using disposes the image, which releases the file.
        using var picture = Image.FromFile(result.ArtifactPaths[1]);
        Assert.Equal(new Size(1280, 720), picture.Size);
    }

    [Fact]
    public void Deck_export_is_inserted_back_as_a_section_and_opened_as_a_new_deck()
    {
        // Notes are put on slide 2 so that a later check can show they travel with exported
        // slides.
        Ok("slide", "{\"action\":\"update\",\"index\":2,\"notes\":\"Say hello\"}");
        // The whole deck is exported as a single pptx file named after the presentation.
        string deck = PowerPointHost.Run("deck", "{\"action\":\"export\"}").ArtifactPaths.Single();
        Assert.Equal("Presentation1.pptx", Path.GetFileName(deck));

        // Inbound hands the file over as if the pane had downloaded it; inserting after slide 1
        // puts the two copies at slides 2 and 3 in the new section 2.
        Assert.Equal("Inserted 2 slide(s) as section 'Imported' (sectionIndex=2, firstSlide=2). Undo tip: delete that section to remove the inserted slides.",
            Ok("deck", "{\"action\":\"apply\",\"mode\":\"insert\",\"afterSlide\":1,\"sectionName\":\"Imported\"," + PowerPointHost.Inbound(deck) + "}"));
        // The downloaded file no longer exists once the apply is done.
        Assert.False(File.Exists(deck));
        Assert.Equal("slides=4\ns1 title=Quarterly review hidden=False\ns2 title=Quarterly review hidden=False\ns3 title=Next steps hidden=False\ns4 title=Next steps hidden=False",
            Ok("slide", "{\"action\":\"list\"}"));
        // Slide 3 is the copy of the original slide 2, notes included.
        Assert.EndsWith("notes=Say hello", Ok("slide", "{\"action\":\"get\",\"index\":3}"));

        string single = PowerPointHost.Run("slide", "{\"action\":\"export\",\"index\":3,\"format\":\"pptx\"}").ArtifactPaths.Single();
        Assert.Equal("Opened new presentation with 1 slide(s). The user can close without saving to discard.",
            Ok("deck", "{\"action\":\"apply\",\"mode\":\"new\"," + PowerPointHost.Inbound(single) + "}"));
        // Opening as new adds a second presentation, which becomes the active deck.
        Assert.Equal((2, "Presentation3"), (_host.App.Presentations.Count, _host.Deck.Name));
        // The slide tool now reads the new active deck, which holds only the one exported slide.
        Assert.Equal("slides=1\ns1 title=Next steps hidden=False", Ok("slide", "{\"action\":\"list\"}"));
    }

    public void Dispose() => _host.Dispose();
}
