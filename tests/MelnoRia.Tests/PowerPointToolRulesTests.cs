/*
 * Checks the PowerPoint tools' rules on a deck opened in process: previews and destructive calls
 * must leave the deck unchanged, bad arguments must fail with exact messages, and new shapes must
 * be placed beside placeholders or shapes. It also checks `PlacementContract`'s position
 * normalization and labels directly, and the theme colour and font reading of `PowerPointBrand`.
 * `Snapshot` compares the deck's readable state before and after a call. Each test builds a fresh
 * `PowerPointHost` and disposes it afterwards, and the collection keeps these tests from running
 * side by side.
 */
using MelnoRia.AddIn.Common.Tools;
using Xunit;

namespace MelnoRia.Tests;

/// <summary>The rules under the powerpoint_ jobs: what a preview and a destructive call may do, how bad arguments
/// end, where a new shape goes on the canvas (PlacementContract), and how the theme is read (PowerPointBrand).</summary>
[Collection("Office in process")]
public sealed class PowerPointToolRulesTests : IDisposable
{
    private readonly PowerPointHost _host = new PowerPointHost();

    /// <summary>What the tools can read of the deck: the digest, every slide's shapes, the sections.</summary>
    private static string Snapshot() =>
        PowerPointHost.Ok("presentation", "{\"action\":\"get\"}") + PowerPointHost.Ok("section", "{\"action\":\"list\"}") +
        string.Concat(Enumerable.Range(1, 2).Select(i => PowerPointHost.Ok("shape", "{\"action\":\"list\",\"index\":" + i + "}")));

    [Theory]
    [InlineData("slide", "{\"action\":\"create\",\"index\":1,\"position\":\"before\",\"preview\":true}", "would create slide at index=1 position=before")]
    [InlineData("slide", "{\"action\":\"update\",\"index\":1,\"hidden\":true,\"slideItem\":{\"name\":\"Intro\"},\"preview\":true}", "would update slide=1: hidden=True, name=Intro")]
    [InlineData("content", "{\"action\":\"group\",\"index\":1,\"shapeIndices\":[1,2],\"preview\":true}", "would group shapes [1,2] on slide=1")]
    [InlineData("shape", "{\"action\":\"update\",\"index\":1,\"shapeIndex\":1,\"text\":\"x\",\"zOrder\":\"back\",\"preview\":true}", "would update slide=1 shape=1: text=x, zOrder=back")]
    [InlineData("table", "{\"action\":\"create\",\"index\":2,\"rows\":2,\"cols\":2,\"position\":\"below\",\"shapeIndex\":2,\"preview\":true}", "would create table 2x2 on slide=2 place=below shapeIndex=2")]
    [InlineData("section", "{\"action\":\"create\",\"name\":\"A\",\"slide\":2,\"preview\":true}", "would create section 'A' before slide=2")]
    [InlineData("master", "{\"action\":\"apply\",\"slide\":1,\"layoutIndex\":4,\"preview\":true}", "would apply layoutIndex=4 to slide=1")]
    [InlineData("shape", "{\"action\":\"delete\",\"index\":1,\"shapeIndex\":2}", "PANE_CONFIRM: powerpoint_shape action=delete removes content from the document")]
    [InlineData("image", "{\"action\":\"delete\",\"index\":1,\"shapeIndex\":1,\"preview\":false}", "PANE_CONFIRM: powerpoint_image action=delete removes content from the document")]
    [InlineData("table", "{\"action\":\"delete\",\"index\":2,\"shapeIndex\":1}", "PANE_CONFIRM: powerpoint_table action=delete removes content from the document")]
    [InlineData("chart", "{\"action\":\"delete\",\"index\":2,\"shapeIndex\":3}", "PANE_CONFIRM: powerpoint_chart action=delete removes content from the document")]
    [InlineData("section", "{\"action\":\"delete\",\"index\":2,\"withSlides\":true}", "PANE_CONFIRM: powerpoint_section action=delete removes content from the document")]
    public void Previews_and_destructive_calls_leave_the_deck_as_it_was(string tool, string json, string says)
    {
        // Adds a chart and a second section so that the chart and section delete cases below have
        // a target. This happens before the snapshot, so the comparison covers only the call under
        // test.
        PowerPointHost.Ok("chart", "{\"action\":\"create\",\"index\":2,\"left\":0,\"top\":0}");
        PowerPointHost.Ok("section", "{\"action\":\"create\",\"name\":\"Later\",\"slide\":2}");
        string before = Snapshot();

        var result = PowerPointHost.Run(tool, json);
        // Destructive calls count as previews too: they succeed without changing anything.
        Assert.True(result.Success && result.IsPreview, result.Error);
        Assert.Contains(says, result.Data);
        // Only the PANE_CONFIRM cases need the user to confirm in the pane; plain `preview:true`
        // calls do not.
        Assert.Equal(says.StartsWith("PANE_CONFIRM"), result.RequiresPaneConfirm);
        // Comparing the whole readable state shows that no slide, shape or section changed.
        Assert.Equal(before, Snapshot());
    }

    [Theory]
    [InlineData("slide", "{\"action\":\"remove\"}", "action 'remove' is not supported by powerpoint_slide")]
    [InlineData("shape", "{\"action\":\"list\",\"index\":1,\"color\":\"red\"}", "color is not supported by powerpoint_shape action=list")]
    [InlineData("shape", "{\"action\":\"list\",\"index\":3}", "index=3 is out of range; the presentation has 2 slides.")]
    [InlineData("shape", "{\"action\":\"list\",\"index\":1,\"design\":1}", "Pass index= for a slide or design= for its master, not both.")]
    [InlineData("shape", "{\"action\":\"list\",\"design\":1,\"layout\":5}", "layout=5 is out of range; design=1 has 4 layouts.")]
    [InlineData("shape", "{\"action\":\"update\",\"index\":1,\"shapeIndex\":1,\"zOrder\":\"top\"}", "zOrder must be front|back|forward|backward.")]
    [InlineData("shape", "{\"action\":\"create\",\"index\":1,\"shapeType\":\"line\",\"left\":0,\"top\":0,\"text\":\"x\"}", "shapeType=line cannot carry text.")]
    [InlineData("slide", "{\"action\":\"create\",\"position\":\"below\"}", "position='below' is not valid for sequence geometry.")]
    [InlineData("slide", "{\"action\":\"move\",\"index\":5,\"position\":\"after\"}", "index=5 out of range 1..2.")]
    [InlineData("render", "{\"action\":\"export\",\"from\":2,\"to\":1}", "Slide range 2..1 is outside 1..2.")]
    [InlineData("render", "{\"action\":\"export\",\"width\":100}", "width/height 100x540 is out of range")]
    [InlineData("render", "{\"action\":\"export\",\"preview\":true}", "preview has no meaning for an export")]
    [InlineData("chart", "{\"action\":\"update\",\"index\":1,\"shapeIndex\":1}", "shapeIndex=1 is not a chart on slide=1.")]
    [InlineData("format", "{\"action\":\"apply\",\"index\":1,\"shapeIndex\":1}", "No format properties provided.")]
    [InlineData("content", "{\"action\":\"group\",\"index\":1,\"shapeIndices\":[1]}", "group needs at least 2 shapeIndices.")]
    [InlineData("presentation", "{\"action\":\"update\",\"orientation\":\"square\"}", "orientation must be landscape|portrait|widescreen.")]
    [InlineData("section", "{\"action\":\"rename\",\"index\":1,\"newName\":\"A\"}", "section index=1 out of range 1..0.")]
    [InlineData("master", "{\"action\":\"apply\",\"slide\":1,\"layoutName\":\"Poster\"}", "Layout 'Poster' not found.")]
    [InlineData("deck", "{\"action\":\"apply\",\"mode\":\"insert\"}", "fileId is required for powerpoint_deck action=apply.")]
    [InlineData("slide", "{\"action\":\"export\",\"index\":1,\"format\":\"gif\"}", "format must be pptx or png.")]
    public void Bad_arguments_give_a_failed_result(string tool, string json, string error)
    {
        // The deck has 2 slides and no sections, which is why the index and section ranges read
        // 1..2 and 1..0. The export width case shows the default height of 540 next to the given
        // width.
        Assert.Contains(error, PowerPointHost.Failure(tool, json));
    }

    /// <summary>Slide 1's placeholders: title at 66,29 828x105, body at 66,144 828x343; the gap is 12.</summary>
    [Theory]
    [InlineData("\"left\":10,\"top\":20", "left=10 top=20 200x100 place=absolute left=10 top=20")]
    [InlineData("\"position\":\"below\",\"placeholder\":\"Title\"", "left=66 top=146 200x100 place=below placeholder:Title")]
    [InlineData("\"position\":\"right\",\"placeholder\":\"title\"", "left=906 top=29 200x100 place=right placeholder:title")]
    [InlineData("\"position\":\"above\",\"shapeIndex\":2,\"height\":50", "left=66 top=82 200x50 place=above shapeIndex=2")]
    [InlineData("\"position\":\"left\",\"shapeIndex\":2.9", "left=0 top=144 200x100 place=left shapeIndex=2")]
    [InlineData("\"position\":\"above\",\"placeholder\":\"title\",\"left\":5", "left=66 top=0 200x100 place=above placeholder:title")]
    public void Canvas_place_is_absolute_or_beside_a_placeholder_or_shape(string place, string preview)
    {
        // From the placeholders above, with a 200x100 default size: below the title gives top
        // 29+105+12=146. Right of the title gives left 66+828+12=906. Above the body with height
        // 50 gives top 144-12-50=82. Left of the body gives 66-12-200, which would be negative, so
        // 0 is expected. shapeIndex 2.9 is read as 2. Above the title, top 29-12-100 would also be
        // negative, so 0 is expected, and the given left=5 is replaced by the anchor's 66.
        Assert.EndsWith("would create oval on slide=1 at " + preview,
            PowerPointHost.Preview("shape", "{\"action\":\"create\",\"index\":1,\"shapeType\":\"oval\"," + place + ",\"preview\":true}"));
    }

    [Theory]
    [InlineData("\"placeholder\":\"title\"", "PLACE_REQUIRED: create needs a canvas place")]
    [InlineData("\"position\":\"below\"", "PLACE_REQUIRED: position=below needs placeholder=title|body|… or shapeIndex=N")]
    [InlineData("\"position\":\"after\",\"shapeIndex\":1", "position='after' is not valid for canvas geometry. Allowed: below, above, left, right.")]
    [InlineData("\"position\":\"below\",\"placeholder\":\"subtitle\"", "No placeholder 'subtitle' on this slide. Candidates: #1 title, #2 body")]
    public void Canvas_place_needs_a_position_and_an_anchor_on_the_slide(string place, string error)
    {
        // Naming a placeholder is not enough: a canvas create also needs a position. The error for
        // an unknown placeholder lists the slide's candidates.
        Assert.Contains(error, PowerPointHost.Failure("table", "{\"action\":\"create\",\"index\":1,\"rows\":1,\"cols\":1," + place + "}"));
    }

    [Theory]
    [InlineData("Prepend", "linear", false, null, "start")]
    [InlineData(" append ", "linear", false, null, "end")]
    [InlineData("AFTERUSED", "grid", false, null, "afterUsed")]
    [InlineData(null, "sequence", true, "end", "end")]
    [InlineData("", "sequence", true, null, "")]
    [InlineData("Below", "canvas", false, null, "below")]
    public void Placement_position_is_normalized_to_the_geometry_vocabulary(string? raw, string geometry, bool allowAbsent, string? fallback, string expected)
    {
        // Input is trimmed and matched without regard to case, and synonyms map onto each
        // geometry's own words: Prepend becomes start, append becomes end. With allowAbsent, a
        // null position takes the fallback, and an empty string without a fallback stays empty.
        Assert.Equal(expected, PlacementContract.RequirePosition(raw, geometry, allowAbsent, fallback));
    }

    [Fact]
    public void Placement_refuses_a_missing_or_foreign_position()
    {
        Assert.StartsWith("PLACE_REQUIRED: position is required for this create/move (canvas geometry). Use one of: below, above, left, right.",
            Assert.Throws<OfficeToolArgumentException>(() => PlacementContract.RequirePosition(null, "canvas")).Message);
        Assert.Contains("Allowed: start, end, before, after.", Assert.Throws<OfficeToolArgumentException>(() => PlacementContract.RequirePosition("replace", "sequence")).Message);
        // An unknown geometry name raises a plain ArgumentException rather than the tool argument
        // exception.
        Assert.Throws<ArgumentException>(() => PlacementContract.RequirePosition("start", "temporal"));
    }

    [Theory]
    [InlineData("end", "", "end of container")]
    [InlineData("prepend", "", "start of container")]
    [InlineData("after", "row 3", "after row 3")]
    [InlineData(null, "shapeIndex=2", "shapeIndex=2")]
    [InlineData("Below", "", "below")]
    [InlineData(null, "", "unspecified place")]
    public void Placement_label_names_the_position_and_its_anchor(string? position, string address, string label)
    {
        // Start and end read as positions in the container. Any other position is followed by its
        // address. A null position with an address gives just the address, and null with no
        // address gives "unspecified place".
        Assert.Equal(label, PlacementContract.PlaceLabel(position, address));
    }

    [Theory]
    [InlineData(0x0000FF, "#FF0000")]
    [InlineData(0xFF0000, "#0000FF")]
    [InlineData(0x12345678, "#785634")]
    public void Brand_reads_OLE_colours_red_in_the_low_byte(int ole, string hex)
    {
        // Red is the low byte: 0x12345678 gives red 0x78, green 0x56 and blue 0x34, so #785634.
        // The top byte is ignored.
        Assert.Equal(hex, PowerPointBrand.OleRgbToHex(ole));
    }

    [Fact]
    public void Brand_names_the_scheme_roles_and_refuses_what_is_not_a_colour_or_a_font()
    {
        var theme = PowerPointBrand.FromScheme("#000000", "#ffffff", " #44546a ", "#4472c4", " Georgia ", "Calibri");
        // The roles come from the argument order: the third colour is primary, the fourth accent,
        // the second background and the first secondary. Colours are trimmed and upper-cased, and
        // font names are trimmed.
        Assert.Equal("theme primary=#44546A accent=#4472C4 background=#FFFFFF secondary=#000000 heading=Georgia body=Calibri",
            PowerPointBrand.FormatThemeLine(theme));
        // The error names the scheme slot by its theme name, dk2 for the third colour, and quotes
        // the value that was refused.
        Assert.Contains("theme dk2 must be #RRGGBB, got 'navy'", Assert.Throws<ArgumentException>(() => PowerPointBrand.FromScheme("#000000", "#FFFFFF", "navy", "#4472C4", "A", "B")).Message);
        Assert.Contains("theme body font is empty", Assert.Throws<ArgumentException>(() => PowerPointBrand.FromScheme("#000000", "#FFFFFF", "#000000", "#4472C4", "A", " ")).Message);
    }

    [Fact]
    public void A_theme_without_fonts_leaves_the_theme_line_out_of_the_reads()
    {
        // Blanking one theme font on the master is enough to make the theme unreadable as a whole.
        _host.Deck.SlideMaster.Theme.ThemeFontScheme.MinorFont[1].Name = "";
        Assert.DoesNotContain("theme ", PowerPointHost.Ok("presentation", "{\"action\":\"get\"}"));
        // Both reads still work, but without a theme line, rather than failing on the empty font.
        Assert.DoesNotContain("theme ", PowerPointHost.Ok("master", "{\"action\":\"list\"}"));
    }

    public void Dispose() => _host.Dispose();
}
