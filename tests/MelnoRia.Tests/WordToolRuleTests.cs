/*
 * Checks the rules shared by the word_ tools by calling them through WordSession on small
 * documents and comparing the returned data or error text. One theory sends eleven addresses to a
 * word_content get on a four-paragraph document. The facts cover anchors next to tables, the
 * before/after echo and no-op refusals, reads that skip tracked deletions, items= batches, and the
 * undo records that writes leave. Results are asserted by exact text or substring, so any change
 * to the tools' message wording breaks these tests.
 */
using Xunit;

namespace MelnoRia.Tests;

/// <summary>
/// The rules the word_ jobs rest on, through the same calls: how targets and anchors resolve, what the WriteEcho
/// reports say, which tracked deletions the reads leave out, how items= expands, and that a write is one undo step.
/// </summary>
[Collection("Word")]
public sealed class WordToolRuleTests
{
    /// <summary>
    /// Each case's expected text is looked for in Data when the call succeeds and in Error when it
    /// fails, so one substring rule covers both. Prefix matching finds both Total lines, which is
    /// why an occurrence, a scope heading or expect=all is needed to pick between them.
    /// </summary>
    [Theory]
    [InlineData("'find':'Total: 5'", "length=8\nTotal: 5")]
    [InlineData("'find':'Total','match':'prefix','occurrence':2", "length=8\nTotal: 7")]
    [InlineData("'find':'Total','match':'prefix','scope':'Part B'", "length=8\nTotal: 7")]
    [InlineData("'find':'Total: 5','findEnd':'Total: 7'", "Total: 5\rPart B\rTotal: 7")]
    [InlineData("'find':'otal','match':'contains','expect':'all'", "length=8\nTotal: 5\nlength=8\nTotal: 7")]
    [InlineData("'ref':'selection'", "length=6\nPart B")]
    [InlineData("'find':'Total','match':'prefix'", "REF_FROM_READ: find='Total' matches 2 paragraphs")]
    [InlineData("'find':'Total','match':'prefix','occurrence':3", "occurrence=3 is out of range (1..2)")]
    [InlineData("'find':'Total','match':'fuzzy'", "match='fuzzy' is unknown")]
    [InlineData("'find':'Total: 5','scope':'Part C'", "No heading")]
    [InlineData("'in':'Region'", "find= is required (quote from the document), unless in= alone addresses a table")]
    public void Targets_resolve_to_the_quoted_paragraphs_or_say_why_not(string address, string expected)
    {
        using var word = new WordSession("Part A", "Total: 5", "Part B", "Total: 7");
        word.Doc.Paragraphs[1].Range.Style = "Heading 1";
        word.Doc.Paragraphs[3].Range.Style = "Heading 1";
        // Offsets 16 to 22 cover exactly 'Part B', because 'Part A' and 'Total: 5' with their \r
        // marks take 0 to 15; the ref=selection case therefore reads length=6.
        word.App.Selection.SetRange(16, 22);

        var result = word.Call("word_content", "{'action':'get'," + address + "}");
        Assert.Contains(expected, result.Success ? result.Data : result.Error);
    }

    [Fact]
    public void Places_need_an_anchor_and_land_outside_tables()
    {
        using var word = new WordSession("Intro", "Outro");
        var at = word.Doc.Paragraphs[2].Range;
        // Collapse(1) shrinks the range to its start, so the one-cell table goes in front of
        // 'Outro'.
        at.Collapse(1);
        word.Doc.Tables.Add(at, 1, 1).Cell(1, 1).Range.Text = "Cell";

        Assert.Contains("PLACE_REQUIRED: create needs a place", word.Call("word_bookmark", "{'action':'create','name':'b'}").Error);
        // A comment create is refused with PLACE_REQUIRED even with find= and position=start,
        // whereas the content create below accepts position=start with no find=.
        Assert.Contains("PLACE_REQUIRED", word.Call("word_comment", "{'action':'create','text':'x','position':'start','find':'Intro'}").Error);
        // Anchoring a bookmark after the cell text must not alter the cell; the last assertion
        // checks that it still reads 'Cell' followed by Word's end-of-cell marks.
        word.Ok("word_bookmark", "{'action':'create','name':'inCell','find':'Cell','position':'after'}");
        word.Ok("word_content", "{'action':'create','position':'start','text':'Top '}");
        Assert.Equal("Top Intro", word.Doc.Paragraphs[1].Range.Text.TrimEnd('\r'));
        Assert.Equal("Cell\r\a", word.Doc.Tables[1].Cell(1, 1).Range.Text);
    }

    [Fact]
    public void WriteEcho_reports_before_and_after_and_refuses_no_op_writes()
    {
        using var word = new WordSession("Report", "Sales grew.");

        var preview = word.Call("word_content", "{'action':'update','find':'Sales grew.','text':'Sales fell.','preview':true}");
        Assert.Equal("preview only — nothing changed\nupdate target=find=Sales grew. position=replace ranges=1\n- would replace \"Sales grew.\" -> \"Sales fell.\"", preview.Data);
        Assert.Equal("Report\rSales grew.\r", word.Doc.Content.Text);
        Assert.Contains("NO_OP_WRITE: text already equals", word.Call("word_content", "{'action':'update','find':'Sales grew.','text':'Sales grew.'}").Error);

        word.Ok("word_format", "{'action':'apply','find':'Report','italic':true}");
        var again = word.Call("word_format", "{'action':'apply','find':'Report','italic':true}");
        Assert.Equal("NO_OP_WRITE: formatted target=find=Report ranges=1 unchanged=1\n- \"Report\": already in the requested formatting", again.Error);
        // clearDirectFormatting removes the italic applied above while bold is set, so the echo
        // shows italic True -> False and Font.Italic reads 0 afterwards.
        Assert.Contains("- \"Report\": bold=False italic=True -> bold=True italic=False +direct formatting cleared",
            word.Ok("word_format", "{'action':'apply','find':'Report','bold':true,'clearDirectFormatting':true}"));
        Assert.Equal(0, word.Doc.Paragraphs[1].Range.Font.Italic);
    }

    [Fact]
    public void Reads_leave_out_what_a_tracked_deletion_removed()
    {
        using var word = new WordSession("Keep", "Old line", "Grid");
        var at = word.Doc.Paragraphs[3].Range;
        at.Collapse(1);
        word.Doc.Tables.Add(at, 1, 1).Cell(1, 1).Range.Text = "Old cell";
        word.Doc.Comments.Add(word.Doc.Paragraphs[2].Range, "On old line");
        word.Doc.Paragraphs[2].Range.ListFormat.ApplyBulletDefault();
        // Tracking is switched on only after the comment, the bullet and the table exist, so the
        // two deletions below become tracked revisions. Every read that follows must behave as if
        // they were gone; for example, length=9 is 'Keep', a newline and 'Grid'.
        word.Doc.TrackRevisions = true;
        word.Doc.Paragraphs[2].Range.Delete();
        word.Doc.Tables[1].Range.Delete();

        Assert.Equal("target=whole\nlength=9\nKeep\nGrid", word.Ok("word_content", "{'action':'get'}"));
        Assert.Contains("No paragraph is exactly 'Old line'", word.Call("word_content", "{'action':'update','find':'Old line','text':'x'}").Error);
        Assert.Equal("tables=0\nrevisionDeletedTables=1 (Track Changes deletion — hidden in Final view, not live. Do not delete or convert them.)",
            word.Ok("word_table", "{'action':'list'}"));
        Assert.StartsWith("comments=0\nrevisionDeletedComments=1", word.Ok("word_comment", "{'action':'list'}"));
        Assert.StartsWith("listParagraphs=0", word.Ok("word_list", "{'action':'list'}"));
        Assert.Contains("the document has 0 live table(s)", word.Call("word_table", "{'action':'get','index':1}").Error);
    }

    [Fact]
    public void Items_expand_to_one_call_each_and_report_every_item()
    {
        using var word = new WordSession("Alpha", "Beta", "Gamma");

        string both = word.Ok("word_content", "{'action':'update','items':[{'find':'Alpha','text':'One'},{'find':'Gamma','text':'Three'}]}");
        // The first item line after the totals belongs to Gamma, even though Alpha was passed
        // first.
        Assert.StartsWith("operationsSet items=2 applied=2 failed=0\nitem find=Gamma\n", both);
        Assert.Equal("One\rBeta\rThree\r", word.Doc.Content.Text);

        // One failing item does not fail the call: Beta is still bolded (-1 is Word's true) and
        // Delta's failure appears in the report. Only when every item fails is the result an
        // error, and find= next to items= is refused.
        string partly = word.Ok("word_format", "{'action':'apply','bold':true,'items':[{'find':'Beta'},{'find':'Delta'}]}");
        Assert.Contains("applied=1 failed=1", partly);
        Assert.Contains("item FAILED find=Delta: REF_FROM_READ", partly);
        Assert.Equal(-1, word.Doc.Paragraphs[2].Range.Font.Bold);
        Assert.StartsWith("operationsSet items=2 applied=0 failed=2", word.Call("word_content", "{'action':'update','items':[{'find':'Delta','text':'x'},{'find':'Epsilon','text':'y'}]}").Error);
        Assert.Contains("do not also pass find=", word.Call("word_content", "{'action':'update','find':'Beta','items':[{'find':'One','text':'x'}]}").Error);
    }

    [Fact]
    public void A_write_is_one_undo_record_and_reads_and_previews_make_none()
    {
        using var word = new WordSession("Alpha", "Beta");

        // A read, a preview and a delete stopped for pane confirmation must add no undo record.
        word.Ok("word_content", "{'action':'get'}");
        word.Call("word_content", "{'action':'update','find':'Alpha','text':'x','preview':true}");
        word.Call("word_content", "{'action':'delete','find':'Alpha'}");
        Assert.Empty(word.App.UndoRecord.Records);

        word.Ok("word_content", "{'action':'update','items':[{'find':'Alpha','text':'One'},{'find':'Beta','text':'Two'}]}");
        // The document has no tables, yet this update still leaves a record named for it. The item
        // batch above leaves a single record rather than one per item, and no custom record may be
        // left open.
        word.Call("word_table", "{'action':'update','index':9,'row':1,'column':1,'text':'x'}");
        Assert.Equal(new[] { "word_content update", "word_table update" }, word.App.UndoRecord.Records);
        Assert.False(word.App.UndoRecord.IsRecordingCustomRecord);
    }
}
