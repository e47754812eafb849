/*
 * Runs Outlook tool calls against an in-process OfficeHost Outlook that has the add-in connected,
 * and checks the text each tool returns. OutlookToolHost builds the Outlook application and
 * connects the add-in while temporary per-user folders are set. It wraps
 * OfficeToolExecutor.Execute in the Ok, Preview and Fails helpers, which assert on the success and
 * preview flags, and its Dispose disconnects the add-in. OutlookToolTests uses these helpers to
 * seed mail, attachments, appointments and tasks, then reads back what each write changed.
 * OutlookChatToolTests instead drives a signed-in pane through the platform fixture and checks
 * that a chat prompt naming a tool comes back as a tool result.
 */
using System.IO;
using System.Text.Json;
using MelnoRia.AddIn.Common;
using MelnoRia.AddIn.Common.Tools;
using OfficeHost;
using Xunit;

namespace MelnoRia.Tests;

/// <summary>
/// The Office stand-in's Outlook with the add-in connected in this process as Office connects it (OutlookConnect's
/// OnConnection); tool calls go through OfficeToolExecutor.Execute with the explorer pane's surface, as the pane runs
/// them. OfficeHostContext is one per process: the test classes share the "Office in process" collection.
/// </summary>
public abstract class OutlookToolHost : IDisposable
{
    /// <summary>
    /// Kept for the whole test so that Dispose calls OnDisconnection on the same instance that was
    /// connected.
    /// </summary>
    private readonly OutlookConnect _addIn = new OutlookConnect();
    /// <summary>
    /// Created only after OnConnection has run, on the explorer that is active at that point; every
    /// Run call executes against it.
    /// </summary>
    private readonly OfficeHostSurface _pane;

    /// <summary>
    /// Each test gets its own data home in Temp. The XDG variables point at Temp only inside the
    /// using block, and they are restored before the pane surface is built.
    /// </summary>
    protected OutlookToolHost()
    {
        Temp = StandIn.NewDataHome();
        using (PerUserFolders())
        {
            Outlook = new OutlookApplication();
            // OnConnection takes its custom argument by ref, so it needs an empty array local;
            // null is passed for the add-in instance argument.
            Array custom = new object[0];
            _addIn.OnConnection(Outlook, ExtConnectMode.ext_cm_Startup, null!, ref custom);
        }
        _pane = new OfficeHostSurface("outlook", Outlook.ActiveExplorer(), 0);
    }

    protected string Temp { get; }

    protected OutlookApplication Outlook { get; }

    protected OutlookFolder Folder(int number) => Outlook.Session.GetDefaultFolder(number);

    /// <summary>The mail the stand-in starts with, selected in the explorer: Anna Berg's "Project kickoff" with agenda.txt.</summary>
    protected OutlookMailItem Kickoff => (OutlookMailItem)Outlook.ActiveExplorer().Selection[1];

    /// <summary>
    /// Adds a sent mail to Folder(6) and returns it. The sender address is the first word of the
    /// name, lowercased, so "Jo Lee" gets the local part "jo". The body is wrapped in html and body
    /// tags, and flag and importance default to 0 and 1.
    /// </summary>
    protected OutlookMailItem Deliver(string from, string subject, string html, DateTime received, bool unread = false, int flag = 0, int importance = 1) =>
        Folder(6).Items.Add(new OutlookMailItem
        {
            SenderName = from, SenderEmailAddress = from.Split(' ')[0].ToLowerInvariant() + "@example.com", To = "you@example.com",
            Subject = subject, HTMLBody = "<html><body>" + html + "</body></html>", ReceivedTime = received, UnRead = unread,
            FlagStatus = flag, Importance = importance, Sent = true,
        });

    /// <summary>Args in JSON with ' for ".</summary>
    protected OfficeToolExecutionResult Run(string tool, string args, bool ignorePreview = false) =>
        OfficeToolExecutor.Execute(tool, JsonDocument.Parse(args.Replace('\'', '"')).RootElement, _pane, ignorePreview);

    /// <summary>
    /// Asserts that the call both succeeded and was not held back as a preview, and returns Data
    /// for further checks. On failure the message shows the tool, the args, the error and the data.
    /// ignorePreview goes to Execute for writes that would otherwise stop at a preview, as deletes
    /// do here.
    /// </summary>
    protected string Ok(string tool, string args, bool ignorePreview = false)
    {
        var result = Run(tool, args, ignorePreview);
        Assert.True(result.Success && !result.IsPreview, tool + " " + args + ": " + result.Error + result.Data);
        return result.Data;
    }

    /// <summary>
    /// Expects a call that succeeded but stopped at a preview, so nothing was written. Several
    /// tests then check that the target is unchanged.
    /// </summary>
    protected string Preview(string tool, string args)
    {
        var result = Run(tool, args);
        Assert.True(result.Success && result.IsPreview, tool + " " + args + ": " + result.Error + result.Data);
        return result.Data;
    }

    /// <summary>
    /// Expects only failure; the callers in this file discard the returned Error text.
    /// </summary>
    protected string Fails(string tool, string args)
    {
        var result = Run(tool, args);
        Assert.False(result.Success, tool + " " + args + " gave: " + result.Data);
        return result.Error;
    }

    /// <summary>The per-user folders (Mono: $XDG_DATA_HOME, $XDG_CONFIG_HOME with Outlook's signature files) in Temp
    /// until disposed; only as long as needed, as other test classes run beside these.</summary>
    protected IDisposable PerUserFolders() => new PerUser(Temp);

    /// <summary>
    /// Disconnects in host-shutdown mode, passing a fresh empty custom array by ref as the
    /// constructor did.
    /// </summary>
    public void Dispose()
    {
        Array custom = new object[0];
        _addIn.OnDisconnection(ExtDisconnectMode.ext_dm_HostShutdown, ref custom);
    }

    /// <summary>
    /// Captures the previous XDG values in field initializers, which run before the constructor
    /// overwrites them, and puts them back on Dispose. A previous value of null is written back as
    /// null, which removes the variable.
    /// </summary>
    private sealed class PerUser : IDisposable
    {
        private readonly string? _data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string? _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public PerUser(string temp)
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
            // The config variable points at a config subfolder of Temp, not at Temp itself.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(temp, "config"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        }
    }
}

/// <summary>One job per outlook_ resource: its actions on items made here, each read showing what the write did.</summary>
[Collection("Office in process")]
public sealed class OutlookToolTests : OutlookToolHost
{
    [Fact]
    public void Mail_lists_searches_and_reads_the_inbox_then_drafts_a_reply_and_exports_it()
    {
        // The first mail is five minutes old, unread, and has flag 2 and importance 2, which the
        // get below must show as flagged and high. The second is three days old, so it lists last.
        Deliver("Ben Ode", "Budget Q3", "<p>Numbers for Q3.</p>", DateTime.Now.AddMinutes(-5), unread: true, flag: 2, importance: 2);
        Deliver("Carla Diaz", "Lunch", "<p>Noon?</p>", DateTime.Today.AddDays(-3));

        // The list holds three mails, newest first: the two delivered here and the selected
        // kickoff mail, which falls between them by received time.
        Assert.Matches(@"shown=3 .*\n#1 .*subject=Budget Q3 .*\n#2 .*subject=Project kickoff .*\n#3 .*subject=Lunch snippet=Noon\?",
            Ok("outlook_mail", "{'action':'list'}"));
        // The lowercase query still finds the mail whose sender starts with a capital letter, and
        // only that one.
        Assert.Matches(@"shown=1 .*\n#1 .*from=Carla Diaz subject=Lunch", Ok("outlook_mail", "{'action':'search','query':'carla'}"));
        // Index 1 is taken after filtering to unread, high-importance mail, so it is the budget
        // mail. Its body ends with the HTML reduced to text after a newline.
        var ben = Ok("outlook_mail", "{'action':'get','index':1,'unreadOnly':true,'importance':'high'}");
        Assert.Contains("from=Ben Ode <ben@example.com>", ben);
        Assert.Contains("flag=flagged importance=high", ben);
        Assert.EndsWith("body=\nNumbers for Q3.", ben);
        // A search with no query is rejected.
        Fails("outlook_mail", "{'action':'search'}");

        // The preview must leave Folder(16) empty, which the next line checks.
        Preview("outlook_mail", "{'action':'create','kind':'reply','bodyHtml':'See you there.','preview':true}");
        Assert.Equal(0, Folder(16).Items.Count);
        // The reply is built from the selected mail, so the later get shows the kickoff sender as
        // its recipient.
        Assert.Equal("draftCreated=reply html=False", Ok("outlook_mail", "{'action':'create','kind':'reply','bodyHtml':'See you there.'}"));
        // The update works on the open draft. Append puts the new HTML after the existing body,
        // and the get then shows an empty paragraph between the two parts.
        Assert.Equal("draftUpdated position=append", Ok("outlook_mail", "{'action':'update','subject':'RE: Kickoff','cc':'ben@example.com','bodyHtml':'<p>Anna</p>','position':'append'}"));
        // With no index, get reads the open draft and prints its compose fields one per line.
        Assert.Equal("status=draft\nsubject=RE: Kickoff\nto=Anna Berg\ncc=ben@example.com\nbcc=\nattachments=0\ncomposeHtml=\nSee you there.<p></p><p>Anna</p>",
            Ok("outlook_mail", "{'action':'get'}"));
        // Listing the drafts folder by path shows the saved draft. Its snippet joins the body text
        // with the quoted original.
        Assert.Contains("subject=RE: Kickoff snippet=See you there. Anna From: Anna Berg", Ok("outlook_mail", "{'action':'list','folderPath':'you@example.com/Drafts'}"));

        // Uses Run rather than Ok because the artifact path is needed. The exported file starts
        // with CRLF-separated headers, and the From header is empty because the draft has no
        // sender yet.
        var export = Run("outlook_mail", "{'action':'export'}");
        Assert.Equal("exported=1 format=msg name=" + Path.GetFileName(export.ArtifactPaths.Single()), export.Data);
        Assert.StartsWith("From:  <>\r\nTo: Anna Berg\r\nCc: ben@example.com\r\nSubject: RE: Kickoff\r\n\r\nSee you there.", File.ReadAllText(export.ArtifactPaths.Single()));
    }

    [Fact]
    public void Attachment_lists_reads_exports_copies_adds_and_deletes()
    {
        // The CSV is 12 bytes: "q,sum\n" and "3,120\n" are six each, matching size=12 in the
        // listing.
        var csv = Path.Combine(Temp, "numbers.csv");
        File.WriteAllText(csv, "q,sum\n3,120\n");
        // Attached to the selected kickoff mail, which then has two attachments, reported with
        // source=open.
        Kickoff.Attachments.Add(csv);

        Assert.Equal("attachments=2 files=2 embedded=0 source=open\n#1 name=agenda.txt size=25 kind=file\n#2 name=numbers.csv size=12 kind=file",
            Ok("outlook_attachment", "{'action':'list'}"));
        // Get by name returns the content as Base64, which is compared with the file's own bytes.
        Assert.EndsWith("contentBase64=" + Convert.ToBase64String(File.ReadAllBytes(csv)), Ok("outlook_attachment", "{'action':'get','name':'numbers.csv'}"));
        var export = Run("outlook_attachment", "{'action':'export','index':2}");
        Assert.Equal(File.ReadAllBytes(csv), File.ReadAllBytes(export.ArtifactPaths.Single()));
        // Index 3 is past the two attachments.
        Fails("outlook_attachment", "{'action':'get','index':3}");
        // This copy fails while no draft is open. The later copy that succeeds also names the
        // parent as its source.
        Fails("outlook_attachment", "{'action':'copy','name':'numbers.csv'}");

        // The forward keeps both of the original's attachments. Copying numbers.csv from the
        // parent and then adding the file by path brings the draft to four.
        Ok("outlook_mail", "{'action':'create','kind':'forward','bodyHtml':'FYI'}");
        Assert.Equal("attachmentCopied name=numbers.csv onto=draft from=parent", Ok("outlook_attachment", "{'action':'copy','source':'parent','name':'numbers.csv'}"));
        Ok("outlook_attachment", $"{{'action':'create','path':'{csv}'}}");
        Assert.StartsWith("attachments=4 ", Ok("outlook_attachment", "{'action':'list'}"));
        // Delete stops at a preview even without 'preview':true; the next call passes
        // ignorePreview to carry it out.
        Preview("outlook_attachment", "{'action':'delete','index':1}");
        Assert.Equal("attachmentDeleted index=1 name=agenda.txt", Ok("outlook_attachment", "{'action':'delete','index':1}", ignorePreview: true));
        // Removing agenda.txt leaves three copies of numbers.csv: the forwarded one, the copy and
        // the one added by path.
        Assert.Equal(new[] { "numbers.csv", "numbers.csv", "numbers.csv" },
            ((OutlookMailItem)Outlook.ActiveInspector().CurrentItem).Attachments.Cast<OutlookAttachment>().Select(a => a.FileName));
        // The kickoff mail keeps its own two attachments; deleting from the forward did not touch
        // them.
        Assert.Equal(2, Kickoff.Attachments.Count);

        // A second answer to Ben's mail: the parent is the sent first answer with the file, below Ben's in the conversation.
        var budget = Deliver("Ben Ode", "Budget", "<p>Numbers?</p>", DateTime.Now);
        // The first reply gets the file, is marked sent and is moved to Folder(5). A second reply
        // is displayed and becomes the open draft. Listing with source parent must then show only
        // the first reply's single file.
        var answer = budget.Reply();
        answer.Attachments.Add(csv);
        answer.Sent = true;
        answer.Move(Folder(5));
        budget.Reply().Display();
        Assert.EndsWith("\n#1 name=numbers.csv size=12 kind=file", Ok("outlook_attachment", "{'action':'list','source':'parent'}"));
    }

    [Fact]
    public void Folder_lists_creates_renames_moves_the_open_mail_and_deletes()
    {
        // The list starts with the store root and its default folders, seven in all.
        Assert.StartsWith("folders=7\nyou@example.com\nyou@example.com/Inbox\nyou@example.com/Drafts\n", Ok("outlook_folder", "{'action':'list'}"));
        Preview("outlook_folder", "{'action':'create','folderPath':'you@example.com/Inbox','name':'Projects','preview':true}");
        Ok("outlook_folder", "{'action':'create','folderPath':'you@example.com/Inbox','name':'Projects'}");
        // Folder paths match regardless of case, so inbox/projects finds Projects.
        Ok("outlook_folder", "{'action':'rename','folderPath':'you@example.com/inbox/projects','newName':'Work'}");
        // Creating "work" beside "Work" is refused regardless of case. Renaming the old Projects
        // path fails because that folder no longer exists.
        Fails("outlook_folder", "{'action':'create','folderPath':'you@example.com/Inbox','name':'work'}");
        Fails("outlook_folder", "{'action':'rename','folderPath':'you@example.com/Inbox/Projects','newName':'X'}");
        // A folder created under Calendar appears in the calendar-type list, which names the
        // active calendar and gives paths without the store.
        Ok("outlook_folder", "{'action':'create','folderPath':'you@example.com/Calendar','name':'Team'}");
        Assert.Equal("calendarFolders=2\nactive=Calendar\nCalendar\nCalendar/Team", Ok("outlook_folder", "{'action':'list','folderType':'calendar'}"));

        // Apply moves the open item, here the selected kickoff mail, into the folder. Afterwards
        // Inbox shows none and Work shows one.
        Assert.Equal("mailMoved folderPath=you@example.com/Inbox/Work", Ok("outlook_folder", "{'action':'apply','folderPath':'you@example.com/Inbox/Work'}"));
        Assert.Contains("shown=0", Ok("outlook_mail", "{'action':'list','folderPath':'you@example.com/Inbox'}"));
        Assert.Contains("#1 received=", Ok("outlook_mail", "{'action':'list','folderPath':'you@example.com/Inbox/Work'}"));
        // Folder delete also previews by default, and ignorePreview carries it out.
        Preview("outlook_folder", "{'action':'delete','folderPath':'you@example.com/Inbox/Work'}");
        Ok("outlook_folder", "{'action':'delete','folderPath':'you@example.com/Inbox/Work'}", ignorePreview: true);
        Assert.DoesNotContain("Work", Ok("outlook_folder", "{'action':'list'}"));
    }

    [Fact]
    public void Appointment_lists_occurrences_creates_places_and_updates_one_occurrence()
    {
        var day = DateTime.Today.AddDays(1);
        // A 15-minute item at 09:00 tomorrow, with recurrence type 1 and three occurrences. In the
        // list its occurrences interleave by start with the review the next day, so #3 is the
        // occurrence seven days later.
        var standup = (OutlookAppointmentItem)Outlook.CreateItem(1);
        standup.Subject = "Standup";
        standup.Start = day.AddHours(9);
        standup.End = day.AddHours(9.25);
        var weekly = standup.GetRecurrencePattern();
        weekly.RecurrenceType = 1;
        weekly.Occurrences = 3;
        standup.Save();

        // The interpolation writes dates as yyyy-MM-dd, and the doubled braces give literal JSON
        // braces.
        Ok("outlook_appointment", $"{{'action':'create','subject':'Review','start':'{day.AddDays(1):yyyy-MM-dd}T10:00','end':'{day.AddDays(1):yyyy-MM-dd}T11:00','location':'Room 1'}}");
        var list = Ok("outlook_appointment", "{'action':'list'}");
        Assert.Equal(new[] { "Standup", "Review", "Standup", "Standup" }, Subjects(list));
        Assert.Contains($"#3 subject=Standup start={day.AddDays(7).AddHours(9):o}", list);
        // The index counts occurrences in list order, so index 2 is the review.
        Assert.Contains("location=Room 1", Ok("outlook_appointment", "{'action':'get','index':2}"));

        // Updating index 3 changes only that occurrence; the others keep their subject in the next
        // list.
        Preview("outlook_appointment", "{'action':'update','index':3,'subject':'Standup (room B)','preview':true}");
        Assert.Equal("appointmentUpdated #3 subject=Standup (room B), location=B", Ok("outlook_appointment", "{'action':'update','index':3,'subject':'Standup (room B)','location':'B'}"));
        Assert.Equal(new[] { "Standup", "Review", "Standup (room B)", "Standup" }, Subjects(Ok("outlook_appointment", "{'action':'list'}")));

        // With position after and index 2, the 2030 times only supply the 30-minute length. The
        // new item starts at 11:00, when the 10:00–11:00 review ends, and ends at 11:30, so it
        // lists third.
        Assert.Contains($"start={day.AddDays(1).AddHours(11):yyyy-MM-ddTHH:mm:ss.fffffff} end={day.AddDays(1).AddHours(11.5):yyyy-MM-ddTHH:mm:ss.fffffff}",
            Ok("outlook_appointment", "{'action':'create','subject':'Notes','start':'2030-01-01T08:00','end':'2030-01-01T08:30','position':'after','index':2}"));
        Assert.Equal("Notes", Subjects(Ok("outlook_appointment", "{'action':'list'}"))[2]);
        // Unparsable dates, an index past the list, an update with no fields and an update with a
        // bad start all fail.
        Fails("outlook_appointment", "{'action':'create','subject':'x','start':'soon','end':'later'}");
        Fails("outlook_appointment", "{'action':'get','index':9}");
        Fails("outlook_appointment", "{'action':'update','index':1}");
        Fails("outlook_appointment", "{'action':'update','index':1,'start':'soon'}");
    }

    [Fact]
    public void Signature_lists_the_signature_files_and_puts_one_into_the_draft()
    {
        // Held for the whole test so that the signature listing and apply read the files under
        // Temp.
        using var signatures = PerUserFolders();
        Assert.Equal("signatures=1\nWork", Ok("outlook_signature", "{'action':'list'}"));
        Ok("outlook_mail", "{'action':'create','kind':'reply','bodyHtml':'<p>Yes.</p>'}");
        Preview("outlook_signature", "{'action':'apply','name':'Work','preview':true}");
        Assert.Equal("signatureApplied name=Work", Ok("outlook_signature", "{'action':'apply','name':'Work'}"));
        // The signature goes after the draft body, separated by an empty paragraph.
        Assert.EndsWith("composeHtml=\n<p>Yes.</p><p></p><p>Best regards<br>You</p>", Ok("outlook_mail", "{'action':'get'}"));
        // An unknown signature name fails.
        Fails("outlook_signature", "{'action':'apply','name':'Home'}");
    }

    [Fact]
    public void Category_lists_the_master_list_and_sets_the_open_items_categories()
    {
        // The master list has six categories, each shown with its color number.
        Assert.StartsWith("categories=6\nRed Category color=1\nOrange Category color=2", Ok("outlook_category", "{'action':'list'}"));
        Preview("outlook_category", "{'action':'apply','categories':'Blue Category','preview':true}");
        // The preview left the mail's categories empty.
        Assert.Equal("", Kickoff.Categories);
        // Categories are set on the selected mail as the given semicolon-separated string.
        Assert.Equal("categoriesApplied itemType=mail categories=Blue Category; Red Category",
            Ok("outlook_category", "{'action':'apply','categories':'Blue Category; Red Category'}"));
        Assert.Equal("Blue Category; Red Category", Kickoff.Categories);
        // Apply without categories fails.
        Fails("outlook_category", "{'action':'apply'}");
    }

    [Fact]
    public void Task_creates_lists_reads_and_updates()
    {
        // The preview creates no task, so the list is still empty.
        Preview("outlook_task", "{'action':'create','subject':'Slides','preview':true}");
        Assert.Equal("tasks=0", Ok("outlook_task", "{'action':'list'}"));
        Ok("outlook_task", "{'action':'create','subject':'Slides','dueDate':'2030-03-05','status':'inProgress','body':'ten pages'}");
        Ok("outlook_task", "{'action':'create','subject':'Room'}");
        // Tasks list in creation order. A task created without dueDate or status gets the values
        // shown for #2.
        Assert.Equal("tasks=2\n#1 subject=Slides due=2030-03-05 status=inProgress\n#2 subject=Room due=4501-01-01 status=notStarted",
            Ok("outlook_task", "{'action':'list'}"));
        Assert.Equal("taskUpdated #1 status=completed", Ok("outlook_task", "{'action':'update','index':1,'status':'completed'}"));
        Assert.Equal("index=1\nsubject=Slides\ndue=2030-03-05\nstatus=completed\nbody=ten pages", Ok("outlook_task", "{'action':'get','index':1}"));
        // "done" is not an accepted status, and index 3 is past the two tasks.
        Fails("outlook_task", "{'action':'update','index':1,'status':'done'}");
        Fails("outlook_task", "{'action':'get','index':3}");
    }

    /// <summary>
    /// Skips the first line, the count header, and takes the text between subject= and start= on
    /// each remaining line. A line without both gives an empty string.
    /// </summary>
    private static string[] Subjects(string list) =>
        list.Split('\n').Skip(1).Select(l => System.Text.RegularExpressions.Regex.Match(l, "subject=(.*) start=").Groups[1].Value).ToArray();
}

/// <summary>An outlook_ tool that the platform's chat asks for runs in the Office stand-in's pane on its Outlook, and
/// the result goes back to the chat.</summary>
[Collection("Platform")]
public sealed class OutlookChatToolTests : IDisposable
{
    private readonly PlatformFixture _platform;

    public OutlookChatToolTests(PlatformFixture platform)
    {
        // Turns the platform's paid switch on for this class. Dispose turns it off again, so other
        // tests in the Platform collection see an unpaid account.
        _platform = platform;
        _platform.Test("paid", "{\"paid\":true}");
    }

    [Fact]
    public void A_chat_tool_call_searches_the_inbox_from_the_pane()
    {
        var dataHome = StandIn.NewDataHome();
        using var office = _platform.SignedInOffice("outlook", dataHome);
        // The escaped quotes in the JSON line decode to plain quotes, so the prompt holds the tool
        // name followed by its JSON arguments.
        office.Send("{\"type\":\"chat.send\",\"prompt\":\"outlook_mail {\\\"action\\\":\\\"search\\\",\\\"fromContains\\\":\\\"anna\\\"}\"}");

        // Waits for tool.done first, then for the chat.event whose payload string carries a
        // toolResult. That payload is JSON inside a string and is parsed again to read data.
        Assert.True(office.Next("tool.done").GetProperty("success").GetBoolean());
        var result = office.Next("chat.event", e => e.GetProperty("payload").GetString()!.Contains("\"toolResult\""));
        // The sender filter matches one mail, and the header shows the list's limit and order.
        Assert.Contains("shown=1 (max 20, newest first)\n#1 received=", JsonDocument.Parse(result.GetProperty("payload").GetString()!).RootElement.GetProperty("data").GetString());
        // :quit ends the Office process, and WaitForExit lets it finish before the test ends.
        office.Send(":quit");
        office.WaitForExit();
    }

    public void Dispose() => _platform.Test("paid", "{\"paid\":false}");
}
