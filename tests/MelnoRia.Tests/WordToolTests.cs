/*
 * Runs each word_ tool end to end through WordSession, which connects the add-in to a new Word
 * document built from the given paragraphs and sends JSON calls to OfficeToolExecutor.Execute.
 * Each test mixes direct edits to the document model with tool calls checked through Ok or Call.
 * It then asserts on both the returned text and the document afterwards. Deleting actions are
 * first called without ignorePreview, to see them stop at pane confirmation, and then repeated
 * with it to make the change. The Word collection runs these tests one at a time, with a shared
 * fixture that points XDG_DATA_HOME at the folder StandIn.NewDataHome gives.
 */
using System.IO;
using System.Text.Json;
using MelnoRia.AddIn.Common;
using MelnoRia.AddIn.Common.Tools;
using OfficeHost;
using Xunit;

namespace MelnoRia.Tests;

/// <summary>
/// One job per word_ resource, run as the chat's client tool calls reach it: OfficeToolExecutor.Execute with the
/// add-in connected in this process to the Office stand-in's Word as Office connects it. Each test writes its own
/// document and checks what the tools read from it and what their writes leave in it.
/// </summary>
[Collection("Word")]
public sealed class WordToolTests
{
    [Fact]
    public void Document_digest_names_what_is_there_and_update_switches_tracking()
    {
        using var word = new WordSession("Report", "Sales grew.");
        word.Doc.Paragraphs[1].Range.Style = "Heading 1";
        var at = word.Doc.Paragraphs[2].Range;
        at.Collapse(1);
        // The 1x2 table goes in at the start of paragraph 2, giving the digest one table to count
        // next to the single Heading 1 paragraph.
        word.Doc.Tables.Add(at, 1, 2);

        string digest = word.Ok("word_document", "{'action':'get'}");
        Assert.Contains("1 Report", digest);
        Assert.Contains("inventory: tables=1", digest);
        Assert.Contains("Heading 1=1", digest);

        // The preview reports IsPreview and leaves TrackRevisions off. The real update echoes
        // False -> True, and repeating it is refused as a no-op.
        Assert.True(word.Call("word_document", "{'action':'update','trackRevisions':true,'preview':true}").IsPreview);
        Assert.False(word.Doc.TrackRevisions);
        Assert.Contains("trackRevisions: False -> True", word.Ok("word_document", "{'action':'update','trackRevisions':true}"));
        Assert.True(word.Doc.TrackRevisions);
        Assert.Contains("NO_OP_WRITE", word.Call("word_document", "{'action':'update','trackRevisions':true}").Error);
        Assert.Contains("not supported", word.Call("word_document", "{'action':'remove'}").Error);
    }

    [Fact]
    public void Render_exports_a_pdf_for_the_pages_asked()
    {
        using var word = new WordSession("One", "Two");
        // InsertBreak(7) adds a page break in paragraph 2, which gives the document two pages.
        // from=2,to=2 then exports only the second page, and to=3 is refused as outside 1..2.
        word.Doc.Paragraphs[2].Range.InsertBreak(7);

        var result = word.Call("word_render", "{'action':'export','from':2,'to':2}");
        Assert.True(result.Success, result.Error);
        Assert.Contains("pages=2..2 pageCount=2", result.Data);
        // The export yields exactly one artifact file, and its text starts with the %PDF header.
        Assert.StartsWith("%PDF", File.ReadAllText(result.ArtifactPaths.Single()));
        Assert.Contains("outside 1..2", word.Call("word_render", "{'action':'export','to':3}").Error);
    }

    [Fact]
    public void Content_writes_show_in_reads_and_delete_waits_for_the_pane()
    {
        using var word = new WordSession("Report", "Sales grew.");

        // 11 is the length of 'Costs fell.'. With position=after the text becomes a paragraph of
        // its own, so the whole read is 6+1+11+1+11 = 30 characters.
        Assert.Contains("inserted 11 chars after", word.Ok("word_content", "{'action':'create','find':'Sales grew.','position':'after','text':'Costs fell.'}"));
        Assert.Contains("replaced \"Costs fell.\" -> \"Costs rose.\"", word.Ok("word_content", "{'action':'update','find':'Costs fell.','text':'Costs rose.'}"));
        Assert.Equal("target=whole\nlength=30\nReport\nSales grew.\nCosts rose.", word.Ok("word_content", "{'action':'get'}"));

        var delete = word.Call("word_content", "{'action':'delete','find':'Costs rose.'}");
        // Without ignorePreview, a delete only returns a PANE_CONFIRM request and the text is
        // unchanged. With it, the paragraph's text goes but its mark stays, leaving an empty
        // paragraph.
        Assert.True(delete.RequiresPaneConfirm);
        Assert.StartsWith("PANE_CONFIRM:", delete.Data);
        Assert.Equal("Report\rSales grew.\rCosts rose.\r", word.Doc.Content.Text);
        word.Ok("word_content", "{'action':'delete','find':'Costs rose.'}", ignorePreview: true);
        Assert.Equal("Report\rSales grew.\r\r", word.Doc.Content.Text);
        Assert.Contains("Markdown pipe tables", word.Call("word_content", "{'action':'create','position':'end','text':'|a|b|\\n|-|-|'}").Error);
        // Export writes the found paragraph to a file that starts with the ZIP signature PK. A
        // create given that file as _tempPath puts its content back at the start of the document.
        string fragment = word.Call("word_content", "{'action':'export','find':'Report'}").ArtifactPaths.Single();
        Assert.StartsWith("PK", File.ReadAllText(fragment));
        word.Ok("word_content", "{'action':'create','position':'start','fileId':'f1','_tempPath':'" + fragment + "'}");
        Assert.Equal("Report\rReport\rSales grew.\r\r", word.Doc.Content.Text);
    }

    [Fact]
    public void Format_apply_sets_the_font_and_get_reads_it_back()
    {
        using var word = new WordSession("Report", "Sales grew.");

        // 'red' is set as #C00000 and strikeThrough true as Word's -1; the echo lists the old and
        // new values of the properties touched.
        Assert.Contains("bold=False font.strikeThrough=0 fontColor=automatic -> bold=True font.strikeThrough=-1 fontColor=#C00000",
            word.Ok("word_format", "{'action':'apply','find':'Sales grew.','bold':true,'fontColor':'red','font':{'strikeThrough':true}}"));
        Assert.Equal(-1, word.Doc.Paragraphs[2].Range.Font.StrikeThrough);
        string get = word.Ok("word_format", "{'action':'get','find':'Sales grew.'}");
        Assert.Contains("bold=True", get);
        // Direct colours are read as Word's integer red + 256*green + 65536*blue, so #C00000 shows
        // as 192.
        Assert.Contains("direct=bold=-1, color=192, strikeThrough=-1", get);
        Assert.Contains("border=none -> border=box", word.Ok("word_format", "{'action':'apply','find':'Sales grew.','border':'box'}"));
        // -3 selects the bottom border and 1 is a single line, so border=box gives the bottom edge
        // a line.
        Assert.Equal(1, word.Doc.Paragraphs[2].Range.Borders.Item(-3).LineStyle);
        word.Ok("word_format", "{'action':'apply','find':'Sales grew.','shading':'yellow'}");
        Assert.Equal(WordFontColor.Rgb(255, 255, 0), word.Doc.Paragraphs[2].Range.Shading.BackgroundPatternColor);
        // Bolding only the first three characters of 'Report' makes its bold state mixed; get
        // reports this, and apply echoes it as the old value.
        word.Doc.Range(0, 3).Font.Bold = -1;
        Assert.Contains("\nbold=mixed\n", word.Ok("word_format", "{'action':'get','find':'Report'}"));
        Assert.Contains("bold=mixed -> bold=True", word.Ok("word_format", "{'action':'apply','find':'Report','bold':true}"));
        // A font key that is not a font property makes the call fail with an error, even next to a
        // valid key.
        Assert.Contains("font.password is not a property", word.Call("word_format", "{'action':'apply','find':'Sales grew.','font':{'bold':true,'password':'x'}}").Error);
    }

    [Fact]
    public void Style_create_apply_and_search_find_the_styled_paragraph()
    {
        using var word = new WordSession("Report", "Sales grew.");

        word.Ok("word_style", "{'action':'create','name':'Callout','basedOn':'Normal','italic':true}");
        Assert.Contains("Normal -> Callout", word.Ok("word_style", "{'action':'apply','find':'Sales grew.','name':'Callout'}"));
        // Style returns an object here, so it is cast to WordStyle to read NameLocal.
        Assert.Equal("Callout", ((WordStyle)word.Doc.Paragraphs[2].Range.Style).NameLocal);
        Assert.Contains("| Callout | - | Sales grew.", word.Ok("word_style", "{'action':'search','name':'Callout'}"));
        Assert.Contains("italic=True", word.Ok("word_style", "{'action':'get','name':'Callout'}"));
        Assert.Contains("does not exist", word.Call("word_style", "{'action':'apply','find':'Report','name':'Nope'}").Error);
    }

    [Fact]
    public void Contentcontrol_dropdown_takes_a_value_and_delete_waits_for_the_pane()
    {
        using var word = new WordSession("Status: ");
        // 8 is the end of 'Status: ', so the dropdown is created at an empty insertion point after
        // the label.
        word.App.Selection.SetRange(8, 8);

        word.Ok("word_contentcontrol", "{'action':'create','title':'State','choices':['Open','Done']}");
        word.Ok("word_contentcontrol", "{'action':'update','index':1,'value':'Done'}");
        // Type 4 is Word's dropdown list, and setting value=Done puts 'Done' in as the control's
        // text.
        Assert.Equal(4, word.Doc.ContentControls[1].Type);
        Assert.Equal("Status: Done\r", word.Doc.Content.Text);
        Assert.Contains("type=dropdown\nvalue=Done", word.Ok("word_contentcontrol", "{'action':'get','index':1}"));
        Assert.True(word.Call("word_contentcontrol", "{'action':'delete','index':1}").RequiresPaneConfirm);
        Assert.Equal(1, word.Doc.ContentControls.Count);
        // The delete stayed pending, so the control still exists, and it rejects checked=, which a
        // dropdown cannot take.
        Assert.Contains("Cannot set checked", word.Call("word_contentcontrol", "{'action':'update','index':1,'checked':true}").Error);
    }

    [Fact]
    public void Comment_is_listed_updated_resolved_and_deleted()
    {
        using var word = new WordSession("Report", "Sales grew.");

        word.Ok("word_comment", "{'action':'create','find':'Sales grew.','position':'before','text':'Check this'}");
        word.Ok("word_comment", "{'action':'update','find':'Check this','text':'Checked'}");
        // The resolve preview leaves Done false. After the real apply, the list line shows the
        // author as Environment.UserName.
        Assert.True(word.Call("word_comment", "{'action':'apply','find':'Checked','resolved':true,'preview':true}").IsPreview);
        Assert.False(word.Doc.Comments[1].Done);
        word.Ok("word_comment", "{'action':'apply','find':'Checked','resolved':true}");
        Assert.Equal("comments=1\nfind≈Checked | [" + Environment.UserName + "] done=True: Checked", word.Ok("word_comment", "{'action':'list'}"));
        Assert.True(word.Call("word_comment", "{'action':'delete','find':'Checked'}").RequiresPaneConfirm);
        word.Ok("word_comment", "{'action':'delete','find':'Checked'}", ignorePreview: true);
        // With no comments left, list returns an error rather than empty data, as the endnote and
        // TOC lists do below.
        Assert.Equal("No comments.", word.Call("word_comment", "{'action':'list'}").Error);
    }

    [Fact]
    public void Revision_lists_tracked_changes_and_reject_restores_the_text()
    {
        using var word = new WordSession("Report", "Sales grew.");
        word.Doc.TrackRevisions = true;
        // With tracking on, the update is recorded as a type 2 deletion of the old text and a type
        // 1 insertion of the new, hence revisions=2. Rejecting over the whole document restores
        // the old text and leaves no revisions.
        word.Ok("word_content", "{'action':'update','find':'Sales grew.','text':'Sales fell.'}");

        Assert.Equal("revisions=2 trackRevisions=True\nfind≈type=2 [" + Environment.UserName + "]: Sales grew. | type=2 ["
            + Environment.UserName + "]: Sales grew.\nfind≈type=1 [" + Environment.UserName + "]: Sales fell. | type=1 ["
            + Environment.UserName + "]: Sales fell.", word.Ok("word_revision", "{'action':'list'}"));
        word.Ok("word_revision", "{'action':'apply','ref':'whole','decision':'reject'}");
        Assert.Equal("Report\rSales grew.\r", word.Doc.Content.Text);
        Assert.Equal(0, word.Doc.Revisions.Count);
    }

    [Fact]
    public void Content_get_reads_a_tracked_replacement_as_final_view_shows_it()
    {
        using var word = new WordSession("Revenue line A.", "Costs.");
        word.Ok("word_document", "{'action':'update','trackRevisions':true}");
        word.Ok("word_content", "{'action':'update','find':'Revenue line A.','text':'Revenue line A, corrected.'}");

        // The tracked deletion of the old sentence is left out, so get reads only the corrected
        // text, as Word's final view shows it.
        Assert.EndsWith("\nRevenue line A, corrected.\nCosts.", word.Ok("word_content", "{'action':'get'}"));
    }

    [Fact]
    public void Footnote_text_is_listed_and_updated()
    {
        using var word = new WordSession("Sales grew.");

        word.Ok("word_footnote", "{'action':'create','find':'Sales grew.','position':'after','text':'Source: ledger'}");
        // The footnote is found by its own text, and its range text ends with a paragraph mark.
        word.Ok("word_footnote", "{'action':'update','find':'Source: ledger','text':'Source: audit'}");
        Assert.Equal("footnotes=1\nfind≈Source: audit | Source: audit", word.Ok("word_footnote", "{'action':'list'}"));
        Assert.Equal("Source: audit\r", word.Doc.Footnotes[1].Range.Text);
        Assert.Equal("No endnotes.", word.Call("word_footnote", "{'action':'list','asEndnote':true}").Error);
    }

    [Fact]
    public void Bookmark_marks_a_place_and_is_deleted_by_name()
    {
        using var word = new WordSession("Report", "Sales grew.");

        word.Ok("word_bookmark", "{'action':'create','name':'sales','find':'Sales grew.','position':'before'}");
        // 7 is the start of 'Sales grew.', because 'Report' takes 0 to 5 and its \r takes 6.
        Assert.Equal(7, word.Doc.Bookmarks.Item("sales").Range.Start);
        Assert.Contains("b1: sales", word.Ok("word_bookmark", "{'action':'list'}"));
        Assert.True(word.Call("word_bookmark", "{'action':'delete','name':'sales'}").RequiresPaneConfirm);
        word.Ok("word_bookmark", "{'action':'delete','name':'sales'}", ignorePreview: true);
        Assert.Equal("bookmarks=0", word.Ok("word_bookmark", "{'action':'list'}"));
        // Once the delete has gone through, deleting the same name again is reported as not found.
        Assert.Contains("not found", word.Call("word_bookmark", "{'action':'delete','name':'sales'}", ignorePreview: true).Error);
    }

    [Fact]
    public void Crossreference_inserts_a_ref_field_to_the_bookmark()
    {
        using var word = new WordSession("Sales grew.", "See ");
        word.Doc.Bookmarks.Add("sales", word.Doc.Paragraphs[1].Range);

        Assert.Contains("kind=bookmark\nsales", word.Ok("word_crossreference", "{'action':'list','kind':'bookmark'}"));
        word.Ok("word_crossreference", "{'action':'create','kind':'bookmark','name':'sales','position':'end'}");
        // The inserted REF field carries \h, and its result is empty, so nothing follows =>.
        Assert.Equal("crossReferences=1\nfind≈ | REF sales \\h => ", word.Ok("word_crossreference", "{'action':'get'}"));
        word.Ok("word_crossreference", "{'action':'create','kind':'bookmark','name':'sales','referenceKind':'number','position':'end'}");
        // referenceKind=number adds the \r switch to the second REF field.
        Assert.Equal("REF sales \\r \\h", word.Doc.Fields[2].Code.Text.Trim());
        Assert.Contains("name (bookmark/heading text) or index is required", word.Call("word_crossreference", "{'action':'create','position':'end'}").Error);
    }

    [Fact]
    public void Field_code_is_created_rewritten_and_deleted()
    {
        using var word = new WordSession("Date: ");

        // The code is passed with braces. After the update, the field found by 'DATE' holds TIME,
        // and list shows it braced with an empty result.
        word.Ok("word_field", "{'action':'create','position':'end','code':'{DATE}'}");
        word.Ok("word_field", "{'action':'update','find':'DATE','code':'TIME'}");
        Assert.Equal("fields=1\nfind≈TIME | {TIME} = ", word.Ok("word_field", "{'action':'list'}"));
        Assert.True(word.Call("word_field", "{'action':'delete','find':'TIME'}").RequiresPaneConfirm);
        word.Ok("word_field", "{'action':'delete','find':'TIME'}", ignorePreview: true);
        Assert.Equal(0, word.Doc.Fields.Count);
    }

    [Fact]
    public void Toc_is_created_listed_and_deleted()
    {
        using var word = new WordSession("Report", "Sales grew.");
        word.Doc.Paragraphs[1].Range.Style = "Heading 1";

        // levels=2 becomes the switch \o "1-2" next to \h, and list reports it back as levels=1-2.
        Assert.Contains("tocCreated index=1 empty=true headingParagraphs=1", word.Ok("word_toc", "{'action':'create','position':'start','levels':2}"));
        Assert.Equal("tocs=1\nindex=1: levels=1-2", word.Ok("word_toc", "{'action':'list'}"));
        Assert.Contains("TOC \\o \"1-2\" \\h", word.Doc.Fields[1].Code.Text);
        Assert.True(word.Call("word_toc", "{'action':'delete','index':1}").RequiresPaneConfirm);
        word.Ok("word_toc", "{'action':'delete','index':1}", ignorePreview: true);
        Assert.Equal("No table of contents in the document.", word.Call("word_toc", "{'action':'list'}").Error);
    }

    [Fact]
    public void Section_break_adds_a_section_whose_page_setup_is_updated()
    {
        using var word = new WordSession("One", "Two");

        word.Ok("word_section", "{'action':'create','find':'One','position':'after','breakType':'nextPage'}");
        // Only marginTop changes, so the first listed margin drops to 36 points while the rest
        // stay 72; orientation 1 is landscape.
        word.Ok("word_section", "{'action':'update','index':2,'orientation':'landscape','marginTop':36}");
        Assert.Equal("sections=2\nindex=1: orientation=0 margins=72/72/72/72\nindex=2: orientation=1 margins=36/72/72/72",
            word.Ok("word_section", "{'action':'list'}"));
        // Deleting a section is refused even with ignorePreview, and index 3 of two sections is
        // out of range.
        Assert.Contains("unsafe", word.Call("word_section", "{'action':'delete','index':2}", ignorePreview: true).Error);
        Assert.Contains("out of range", word.Call("word_section", "{'action':'get','index':3}").Error);
    }

    [Fact]
    public void Caption_is_inserted_below_and_addressed_by_its_number()
    {
        using var word = new WordSession("Chart", "Sales grew.");

        word.Ok("word_caption", "{'action':'create','find':'Chart','position':'before','label':'Figure','text':': Sales'}");
        // The caption becomes a new paragraph directly below 'Chart', in the Caption style, made
        // of the label, a SEQ field and the text.
        Assert.Equal("Chart\rFigure : Sales\rSales grew.\r", word.Doc.Content.Text);
        Assert.Equal("Caption", ((WordStyle)word.Doc.Paragraphs[2].Range.Style).NameLocal);
        // Fields are not updated here; the number Word would show is put in by hand.
        word.Doc.Fields[1].Result.Text = "1";
        Assert.Equal("captions=1\nfind≈1 | SEQ Figure \\* ARABIC => 1", word.Ok("word_caption", "{'action':'list'}"));
        // The caption is found by its number, which list shows as its find text.
        word.Ok("word_caption", "{'action':'update','find':'1','text':': Costs'}");
        Assert.Equal("1 : Costs\r", word.Doc.Paragraphs[2].Range.Text);
    }

    [Fact]
    public void Hyperlink_is_created_listed_and_retargeted()
    {
        using var word = new WordSession("Read more: ");

        word.Ok("word_hyperlink", "{'action':'create','position':'end','address':'https://example.com','text':'details'}");
        // Retargeting keeps the visible text, so the document still reads 'Read more: details'.
        Assert.Contains("=> text=details -> https://example.org#", word.Ok("word_hyperlink", "{'action':'update','find':'details','address':'https://example.org'}"));
        Assert.Equal("https://example.org", word.Doc.Hyperlinks[1].Address);
        Assert.Equal("Read more: details\r", word.Doc.Content.Text);
        // A create without an address or sub-address is refused.
        Assert.Contains("address (or subAddress", word.Call("word_hyperlink", "{'action':'create','position':'end'}").Error);
    }

    [Fact]
    public void Hyperlink_placed_after_a_paragraph_ends_that_paragraph()
    {
        using var word = new WordSession("Alpha paragraph one.", "Beta paragraph two.");

        word.Ok("word_hyperlink", "{'action':'create','find':'Alpha paragraph one.','position':'after','address':'https://example.com','text':'Example A'}");
        // Unlike word_content create, a hyperlink placed after a paragraph joins the end of that
        // paragraph instead of starting a new one.
        Assert.Equal("Alpha paragraph one.Example A\rBeta paragraph two.\r", word.Doc.Content.Text);
    }

    [Fact]
    public void List_is_applied_levelled_and_removed()
    {
        using var word = new WordSession("Report", "Sales grew.");

        word.Ok("word_list", "{'action':'apply','find':'Sales grew.','listType':'number'}");
        Assert.Contains("number L1 -> number L2", word.Ok("word_list", "{'action':'update','find':'Sales grew.','level':2}"));
        Assert.Contains("| body | Normal | number L2 | Sales grew.", word.Ok("word_list", "{'action':'list'}"));
        // restart=true makes the paragraph's numbering start again, so ListValue is 1. Delete then
        // removes the list formatting, and ListType reads 0.
        word.Ok("word_list", "{'action':'update','find':'Sales grew.','restart':true}");
        Assert.Equal(1, word.Doc.Paragraphs[2].Range.ListFormat.ListValue);
        word.Ok("word_list", "{'action':'delete','find':'Sales grew.'}", ignorePreview: true);
        Assert.Equal(0, word.Doc.Paragraphs[2].Range.ListFormat.ListType);
    }

    [Fact]
    public void Headerfooter_text_is_set_read_and_cleared()
    {
        using var word = new WordSession("Body");

        word.Ok("word_headerfooter", "{'action':'update','kind':'header','text':'ACME confidential'}");
        Assert.Equal("section=1 kind=header: ACME confidential", word.Ok("word_headerfooter", "{'action':'get','kind':'header'}"));
        // {{PAGE}} becomes a field whose result is empty here, which leaves two spaces between
        // 'Page' and 'of'.
        word.Ok("word_headerfooter", "{'action':'update','kind':'footer','text':'Page {{PAGE}} of the report'}");
        Assert.Equal("Page  of the report\r", word.Doc.Sections[1].Footers[1].Range.Text);
        word.Ok("word_headerfooter", "{'action':'apply','differentFirstPage':true}");
        // differentFirstPage turns on Word's first-page header setting, read as -1 for true.
        // Deleting the header then leaves only its paragraph mark.
        Assert.Equal(-1, word.Doc.Sections[1].PageSetup.DifferentFirstPageHeaderFooter);
        word.Ok("word_headerfooter", "{'action':'delete','kind':'header'}", ignorePreview: true);
        Assert.Equal("\r", word.Doc.Sections[1].Headers[1].Range.Text);
        Assert.Contains("kind is required", word.Call("word_headerfooter", "{'action':'update','text':'x'}").Error);
    }

    [Fact]
    public void Watermark_goes_into_every_header_and_is_deleted()
    {
        using var word = new WordSession("Body");

        // The single section has three headers and each gets the watermark, so delete reports 3 as
        // well.
        Assert.Equal("watermarkApplied headers=3 text=DRAFT", word.Ok("word_watermark", "{'action':'apply','text':'DRAFT'}"));
        Assert.Contains("section=1 kind=primary name=GarvarioWatermark s1k1 text=DRAFT", word.Ok("word_watermark", "{'action':'get'}"));
        Assert.True(word.Call("word_watermark", "{'action':'delete'}").RequiresPaneConfirm);
        Assert.Equal("watermarksDeleted=3", word.Ok("word_watermark", "{'action':'delete'}", ignorePreview: true));
        Assert.Contains("text= or fileId=", word.Call("word_watermark", "{'action':'apply'}").Error);
    }

    [Fact]
    public void Table_is_created_from_rows_edited_and_listed()
    {
        using var word = new WordSession("Report", "TABLE");

        // rows= gives a 2x2 table whose first cell text, Region, is how in= addresses it
        // afterwards.
        Assert.Contains("tableCreated in≈Region size=2x2", word.Ok("word_table", "{'action':'create','find':'TABLE','rows':[['Region','Sales'],['North','12']]}"));
        word.Ok("word_table", "{'action':'update','index':1,'row':2,'column':2,'text':'15'}");
        word.Ok("word_table", "{'action':'update','index':1,'insertRow':true}");
        // The inserted row is empty and comes between the two original rows. 3x2 gives six cells,
        // all in Normal and none in a list.
        Assert.Equal("in≈Region 3x2\nRegion\tSales\n\t\nNorth\t15\ncellStyles: Normal (6)\ncellLists: - (6)",
            word.Ok("word_table", "{'action':'get','in':'Region'}"));
        // rows= on update must match the table's size exactly. The delete stays pending, so the
        // table is still there.
        Assert.Contains("rows is 1x2 but table is 3x2", word.Call("word_table", "{'action':'update','index':1,'rows':[['a','b']]}").Error);
        Assert.True(word.Call("word_table", "{'action':'delete','index':1}").RequiresPaneConfirm);
        Assert.Equal(1, word.Doc.Tables.Count);
    }

    [Fact]
    public void Image_is_inserted_from_a_file_resized_and_exported()
    {
        using var word = new WordSession("Chart: ");
        string png = Path.Combine(Path.GetTempPath(), "melnoria-word-" + Guid.NewGuid().ToString("N") + ".png");
        // A 96x48 pixel PNG: 72x36 points at 96 dpi.
        File.WriteAllBytes(png, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAGAAAAAwCAIAAABhdOiYAAAAU0lEQVR42u3QQQkAAAgAsetfWhv4FwZLsKY4K"
            + "BAkSJAgQYIECUKQIEGCBAkSJAhBggQJEiRIkCAUCBIkSJAgQYIEIUiQIEGCBAkShCBBggQJemIB7ZrvAPfBoRAAAAAASUVORK5CYII="));

        // The bytes written above go in through path=. List reports the shape at 72x36 points, and
        // export must give back the same bytes.
        word.Ok("word_image", "{'action':'create','position':'end','path':'" + png + "','altText':'Red bar'}");
        Assert.Equal("inlineShapes=1\nfind≈Red bar | type=3 w=72 h=36 alt=Red bar", word.Ok("word_image", "{'action':'list'}"));
        word.Ok("word_image", "{'action':'update','find':'Red bar','width':50}");
        Assert.Equal(50, word.Doc.InlineShapes[1].Width);
        var export = word.Call("word_image", "{'action':'export','find':'Red bar'}");
        Assert.Equal(File.ReadAllBytes(png), File.ReadAllBytes(export.ArtifactPaths.Single()));
        Assert.Contains("No image", word.Call("word_image", "{'action':'get','find':'Blue bar'}").Error);
    }

    [Fact]
    public void Shape_text_box_is_created_found_and_moved()
    {
        using var word = new WordSession("Body");

        // A new text box gets a generated name. Update and get then address it through
        // properties.find, matched here by part of its text.
        Assert.Equal("shapeCreated name=Text Box 1 index=1", word.Ok("word_shape", "{'action':'create','text':'Note box'}"));
        word.Ok("word_shape", "{'action':'update','properties':{'find':'Note','text':'Memo box','left':10}}");
        // left=10 is the only geometry changed, so top, width and height show the values the box
        // was created with.
        Assert.Equal("#1 text=Memo box\nalt=\nleft=10 top=72 w=200 h=100", word.Ok("word_shape", "{'action':'get','properties':{'find':'Memo'}}"));
        Assert.True(word.Call("word_shape", "{'action':'delete','properties':{'find':'Memo'}}").RequiresPaneConfirm);
        // The delete stays pending, and a find= that no shape matches gives a No floating shape
        // error.
        Assert.Contains("No floating shape", word.Call("word_shape", "{'action':'get','properties':{'find':'Other'}}").Error);
    }
}

/// <summary>The Word tests share the process's Office context, so they run one at a time and apart from the rest.</summary>
[CollectionDefinition("Word", DisableParallelization = true)]
public sealed class WordCollection : ICollectionFixture<WordDataHome>
{
}

/// <summary>The pane's per-user files (logs, the browser's data folder) go to a temp folder while the Word tests run.</summary>
public sealed class WordDataHome : IDisposable
{
    /// <summary>
    /// The variable's value before the fixture ran, possibly null, kept so Dispose can restore it.
    /// </summary>
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    /// <summary>
    /// xUnit builds this collection fixture once, before the first Word test, and disposes it after
    /// the last; meanwhile the pane's files go under the folder StandIn.NewDataHome returns.
    /// </summary>
    public WordDataHome() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", StandIn.NewDataHome());

    /// <summary>
    /// Setting the saved value back, even null, which removes the variable, undoes the change for
    /// the rest of the process.
    /// </summary>
    public void Dispose() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
}

/// <summary>
/// The stand-in's Word holding a document of the given paragraphs, with the add-in connected to it as Office connects
/// it (WordConnect.OnConnection with the application). Calls take JSON written with ' for ".
/// </summary>
internal sealed class WordSession : IDisposable
{
    /// <summary>
    /// The add-in's connect object; the same instance gets OnConnection in the constructor and
    /// OnDisconnection in Dispose.
    /// </summary>
    private readonly WordConnect _connect = new WordConnect();

    public WordSession(params string[] paragraphs)
    {
        // Paragraphs are joined with \r, Word's paragraph mark, and reads later show one more \r
        // at the end of the content.
        Doc.Content.Text = string.Join("\r", paragraphs);
        Array custom = new object[0];
        // OnConnection takes its custom array by ref, so an empty object array is passed through a
        // local.
        _connect.OnConnection(App, ExtConnectMode.ext_cm_Startup, null, ref custom);
    }

    /// <summary>
    /// The property initializer runs before the constructor body, so Doc is already usable there.
    /// </summary>
    public WordApplication App { get; } = new WordApplication();

    public WordDocument Doc => App.ActiveDocument;

    /// <summary>
    /// Every ' in the JSON becomes ", so a call cannot carry a literal apostrophe. ignorePreview
    /// lets deletes run instead of stopping at pane confirmation.
    /// </summary>
    public OfficeToolExecutionResult Call(string tool, string json, bool ignorePreview = false) =>
        OfficeToolExecutor.Execute(tool, JsonDocument.Parse(json.Replace('\'', '"')).RootElement, null, ignorePreview);

    /// <summary>A call that must succeed; its data.</summary>
    public string Ok(string tool, string json, bool ignorePreview = false)
    {
        var result = Call(tool, json, ignorePreview);
        // The failure message names the tool, the JSON and the tool's error, so the failing step
        // can be identified.
        Assert.True(result.Success, tool + " " + json + ": " + result.Error);
        return result.Data;
    }

    public void Dispose()
    {
        Array custom = new object[0];
        // Disconnects as on host shutdown, so each test's using block ends the add-in's connection
        // to that document.
        _connect.OnDisconnection(ExtDisconnectMode.ext_dm_HostShutdown, ref custom);
    }
}
