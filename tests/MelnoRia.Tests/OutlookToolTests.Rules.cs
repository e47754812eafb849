/*
 * Tests the rules behind the outlook_ tools, using the Ok, Fails, Folder, Deliver and Outlook
 * members inherited from OutlookToolHost. HtmlMail's static helpers split a mail body at its first
 * quote marker and put drafts above the quote. OutlookMailQuery turns search arguments into a DASL
 * filter and formats labels and snippets. OutlookSelectionText formats the pane's selection text.
 * Tool calls on outlook_mail check draft reuse, the received-before day boundary and argument
 * errors.
 */
using System.Text.Json;
using MelnoRia.AddIn.Common;
using MelnoRia.AddIn.Common.Outlook;
using MelnoRia.AddIn.Common.Tools;
using OfficeHost;
using Xunit;

namespace MelnoRia.Tests;

/// <summary>The rules the outlook_ jobs rest on: where a draft goes in an HTML body, when a reply rewrites the open
/// draft, the search filter, and the selection text the pane's context carries.</summary>
[Collection("Office in process")]
public sealed class OutlookRuleTests : OutlookToolHost
{
    /// <summary>
    /// Each marker counts: a divRplyFwdMsg div, a div with a top border, an hr before appendonsend,
    /// and an "Original Message" paragraph. Compose is the body content before the marker, without
    /// the html and body tags. A body with no marker is all compose, with an empty quote.
    /// </summary>
    [Theory]
    [InlineData("<html><body><p>Hi</p><div id=\"divRplyFwdMsg\"><b>From:</b> A</div><p>old</p></body></html>", "<p>Hi</p>", "<div id=\"divRplyFwdMsg\"><b>From:</b> A</div><p>old</p>")]
    [InlineData("<body lang=EN><p>Hi</p><div style='border:none;border-top:solid #B5C4DF 1.0pt'>From: A</div></body>", "<p>Hi</p>", "<div style='border:none;border-top:solid #B5C4DF 1.0pt'>From: A</div>")]
    [InlineData("<body><p>Hi</p><hr tabindex=\"-1\"><div id=appendonsend></div></body>", "<p>Hi</p>", "<hr tabindex=\"-1\"><div id=appendonsend></div>")]
    [InlineData("<body><p>Hi</p><p>-----Original Message-----<br>From: A</p></body>", "<p>Hi</p>", "<p>-----Original Message-----<br>From: A</p>")]
    [InlineData("<p>Hi</p><p>no quote</p>", "<p>Hi</p><p>no quote</p>", "")]
    public void Html_body_splits_at_the_first_quote_marker(string html, string compose, string quote)
    {
        Assert.Equal((compose, quote), HtmlMail.SplitComposeAndQuote(html));
    }

    [Fact]
    public void Html_draft_goes_above_the_quote_and_plain_text_is_encoded()
    {
        const string head = "<html><head><style>p{margin:0}</style></head><body>";
        const string reply = head + "<p>old</p><div id=appendonsend></div><p>quoted</p></body></html>";
        // The new body's inner content replaces the old compose part. The head with its style and
        // the quote stay as they were.
        Assert.Equal(head + "<p>new</p><div id=appendonsend></div><p>quoted</p></body></html>", HtmlMail.ReplaceComposeInHtmlBody("<html><body><p>new</p></body></html>", reply));
        // Plain text is HTML-encoded, and CRLF becomes <br>. It goes after the existing compose
        // part and before the quote.
        Assert.Equal(head + "<p>old</p>a &lt; b<br>c<div id=appendonsend></div><p>quoted</p></body></html>", HtmlMail.AppendDraftToHtmlBody("a < b\r\nc", reply));
        Assert.Equal(head + "<p>new</p><p>old</p><div id=appendonsend></div><p>quoted</p></body></html>", HtmlMail.PrependDraftToHtmlBody("<p>new</p>", reply));
        // A body that is only whitespace gets a minimal html/body wrapper, and the plain text is
        // encoded into it.
        Assert.Equal("<html><body>x &amp; y</body></html>", HtmlMail.ReplaceComposeInHtmlBody("x & y", " "));
        Assert.Equal(reply, HtmlMail.ToHtmlBody(reply));
        // An entity makes a string count as HTML. Bare angle brackets around spaces do not.
        Assert.True(HtmlMail.LooksLikeHtml("fish &amp; chips"));
        Assert.False(HtmlMail.LooksLikeHtml("a < b > c"));
    }

    [Fact]
    public void A_reply_asked_for_while_a_draft_is_open_rewrites_that_draft_and_updates_touch_drafts_only()
    {
        // With no draft open, an update is refused.
        Assert.StartsWith("DRAFT_ONLY_UPDATE", Fails("outlook_mail", "{'action':'update','subject':'x'}"));
        Ok("outlook_mail", "{'action':'create','kind':'reply','bodyHtml':'first'}");
        // A second create while the reply draft is open rewrites that draft instead of adding one.
        // Its compose part is replaced, the quoted original stays, and folder 16 still holds one
        // item.
        Assert.Equal("draftUpdated=reuseOpenCompose kind=forward html=True", Ok("outlook_mail", "{'action':'create','kind':'forward','bodyHtml':'<p>second</p>'}"));
        Assert.Equal(1, Folder(16).Items.Count);
        var draft = (OutlookMailItem)Folder(16).Items.Item(1);
        Assert.Equal(("<p>second</p>", true), (HtmlMail.SplitComposeAndQuote(draft.HTMLBody).Compose, draft.HTMLBody.Contains("kickoff is on Monday")));

        // replaceEntireBody replaces the quote as well, leaving only the new text.
        Ok("outlook_mail", "{'action':'update','bodyHtml':'only this','position':'replace','replaceEntireBody':true}");
        Assert.Equal("<html><body>only this</body></html>", draft.HTMLBody);
        // kind=new adds a second draft instead of reusing the open one.
        Ok("outlook_mail", "{'action':'create','kind':'new','subject':'Other','bodyHtml':'x'}");
        Assert.Equal(2, Folder(16).Items.Count);
    }

    [Fact]
    public void Mail_filter_is_built_from_the_arguments_and_keeps_the_whole_day_of_received_before()
    {
        const string p = "\"urn:schemas:httpmail:";
        // The expected filter traces each argument in turn. " Low " is trimmed and matched
        // case-insensitively as 0. The apostrophe in the sender name is doubled. receivedAfter
        // keeps its time. receivedBefore becomes "before midnight of the next day". "Q3 q3 !"
        // becomes one token, matched against subject or sender.
        Assert.Equal("@SQL=" + p + "read\" = 0 AND " + p + "importance\" = 0 AND (" + p + "fromname\" ci_phrasematch 'O''Neil' OR "
            + p + "fromemail\" ci_phrasematch 'O''Neil') AND " + p + "datereceived\" >= '2026/09/01 14:00' AND " + p + "datereceived\" < '2026/09/02 00:00' AND (("
            + p + "subject\" ci_phrasematch 'Q3' OR (" + p + "fromname\" ci_phrasematch 'Q3' OR " + p + "fromemail\" ci_phrasematch 'Q3')))",
            OutlookMailQuery.BuildDaslFilter(true, " Low ", "O'Neil", null, "2026-09-01T14:00", "2026-09-01", "Q3 q3 !"));
        // Blank and one-letter arguments add nothing, so the filter is empty.
        Assert.Equal("", OutlookMailQuery.BuildDaslFilter(false, null, null, " ", null, null, "a"));
        // Tokens are stripped of punctuation, and duplicates are dropped case-insensitively while
        // the first spelling is kept. One-letter words are dropped.
        Assert.Equal(new[] { "Q3", "budget" }, OutlookMailQuery.TokenizeQuery("Q3 budget, Budget q3! a"));
        Assert.True(OutlookMailQuery.HasFilter(false, null, null, null, null, null, null, flaggedOnly: true));
        // A whitespace importance and a one-letter query do not count as filters.
        Assert.False(OutlookMailQuery.HasFilter(false, " ", null, null, null, null, "x"));

        // One mail arrives late today and one at tomorrow's midnight. receivedBefore=today keeps
        // the first and excludes the second.
        Deliver("Dana Fox", "Late note", "<p>night</p>", DateTime.Today.AddHours(23));
        Deliver("Eli Gray", "Tomorrow", "<p>x</p>", DateTime.Today.AddDays(1));
        Assert.Matches("shown=1 .*\n#1 .*subject=Late note", Ok("outlook_mail", $"{{'action':'search','receivedAfter':'{DateTime.Today:yyyy-MM-dd}','receivedBefore':'{DateTime.Today:yyyy-MM-dd}'}}"));
    }

    [Theory]
    [InlineData("{'action':'search','importance':'urgent'}", "importance must be low, normal or high")]
    [InlineData("{'action':'search','receivedAfter':'next week'}", "receivedAfter must be an ISO date")]
    [InlineData("{'action':'search','query':'please find that mail about our budget'}", "query= has 7 words")]
    [InlineData("{'action':'get','index':2,'fromContains':'anna'}", "index=2 out of range 1..1")]
    public void Mail_search_refuses_what_it_cannot_filter_by(string args, string error)
    {
        Assert.StartsWith(error, Fails("outlook_mail", args));
    }

    [Fact]
    public void Mail_labels_and_snippets()
    {
        // Importance values outside 0 to 2, such as 7, are labeled normal.
        Assert.Equal(new[] { "low", "normal", "high", "normal" }, new[] { 0, 1, 2, 7 }.Select(OutlookMailQuery.ImportanceLabel));
        Assert.Equal(new[] { "none", "complete", "flagged" }, new[] { 0, 1, 2 }.Select(OutlookMailQuery.FlagLabel));
        // Whitespace runs collapse to single spaces. Text longer than the limit is cut there and
        // gets an ellipsis, and null gives an empty string.
        Assert.Equal("a b c", OutlookMailQuery.Snippet(" a \r\n\t b  c ", 10));
        Assert.Equal("abc d…", OutlookMailQuery.Snippet("abc def", 5));
        Assert.Equal("", OutlookMailQuery.Snippet(null, 5));
    }

    [Fact]
    public void Selection_text_marks_the_open_item_and_caps_bodies_by_selection_size()
    {
        var other = Deliver("Ben Ode", "Budget", "<p>" + new string('x', 300) + "</p>", DateTime.Now);
        // The selection now holds the open item plus this 300-character mail.
        Outlook.ActiveExplorer().Selection.Add(other);
        var payload = JsonDocument.Parse(JsonSerializer.Serialize(InProcessOffice.ReadOpenItemPayload(new OfficeHostSurface("outlook", Outlook.ActiveExplorer(), 0)))).RootElement;
        Assert.Equal("Project kickoff", payload.GetProperty("subject").GetString());
        // With two items selected, each body is cut to 240 characters plus an ellipsis, and the
        // open item is marked in its row.
        Assert.Equal("count=2\n#1 type=mail from=Anna Berg subject=Project kickoff (this is also the Open item)\n#2 type=mail from=Ben Ode subject=Budget\n"
            + new string('x', 240) + "…", payload.GetProperty("selection").GetString());

        var row = new OutlookSelectionRow { Subject = "S", Body = new string('y', 3000) };
        // A single selected item keeps up to 2000 characters of its body.
        Assert.Equal("count=1\n#1 type=mail subject=S\n" + new string('y', 2000) + "…", OutlookSelectionText.Format(new[] { row }, ""));
        var rows = Enumerable.Repeat(new OutlookSelectionRow { Subject = "T", EntryId = "E" }, 30).ToList();
        // Every row's EntryId matches the open item, so every row is marked. With 40 as the third
        // argument, the text stops after #25 and ends with "… +15 more".
        Assert.EndsWith("#25 type=mail subject=T (this is also the Open item)\n… +15 more", OutlookSelectionText.Format(rows, "E", 40));
        // With 0 as the third argument, the result is an empty string.
        Assert.Equal("", OutlookSelectionText.Format(rows, "E", 0));
    }
}
