/*
 * Drives the pane's message jobs end to end: each test signs in through `SignedIn`, sends JSON
 * lines with `office.Send` and waits for typed answers with `office.Next` or `NextLine`. Some
 * tests also check the platform server's request log through `_platform.Server.NextLine`. The
 * class fixture is shared by every test in the "Platform" collection, so xUnit runs those tests
 * one after another. Because the fixture persists between tests, `Dispose` switches it back to
 * unpaid after each test, and each test that needs payment turns it on again in `SignedIn`.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Xunit;

namespace MelnoRia.Tests;

/// <summary>
/// P6-P12: the pane's jobs driven as its page drives them (JSON lines to the Office stand-in), signed in against the
/// platform stand-in. Each test puts the platform back to unpaid.
/// </summary>
[Collection("Platform")]
public sealed class PaneJobTests : IDisposable
{
    /// <summary>
    /// The message the page sends to pick a tenant. `SignedIn` sends it in answer to
    /// `auth.selectInstance`; the same mandate id is expected at the end of the billing upgrade
    /// URL.
    /// </summary>
    private const string Instance = "{\"type\":\"auth.selectInstance\",\"mandateId\":\"m-alpha\",\"instanceId\":\"i-alpha-main\"}";
    private readonly PlatformFixture _platform;
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own data home for
    /// the session, the logs and uploaded files.
    /// </summary>
    private readonly string _dataHome = StandIn.NewDataHome();

    public PaneJobTests(PlatformFixture platform) => _platform = platform;

    /// <summary>
    /// Resets the shared fixture's paid flag so a paid state cannot leak into the next test.
    /// </summary>
    public void Dispose() => _platform.Test("paid", "{\"paid\":false}");

    // ---------------------------------------------------------------- P6 chat

    [Fact]
    public void Chat_send_streams_the_answer()
    {
        using var office = SignedIn();
        office.Send(Json(new { type = "chat.send", prompt = "Wie war das dritte Quartal?" }));

        // A chat with no prior session starts with a null chatSessionId; the id only arrives later
        // in the stream's first event.
        Assert.Equal(JsonValueKind.Null, office.Next("chat.start").GetProperty("chatSessionId").ValueKind);
        var events = Stream(office);
        Assert.Equal("start", events[0].GetProperty("type").GetString());
        // The platform answers by echoing the prompt in delta pieces, so the deltas joined back
        // together must equal the prompt exactly.
        Assert.Equal("Wie war das dritte Quartal?", string.Concat(events.Where(e => e.GetProperty("type").GetString() == "delta")
            .Select(e => e.GetProperty("text").GetString())));
    }

    [Fact]
    public void Chat_stop_ends_the_running_stream_and_stops_it_on_the_platform()
    {
        using var office = SignedIn();
        // A 20000-character prompt yields a long echo, so the stream is still running when
        // `chat.stop` arrives.
        office.Send(Json(new { type = "chat.send", prompt = new string('x', 20000) }));
        // Stopping is only meaningful once the pane knows the running chat's id, which the first
        // delta guarantees.
        Delta(office);

        office.Send("{\"type\":\"chat.stop\"}");
        office.Next("chat.stopped");
        // Proves the stop reached the platform, not just the pane, by finding the stop request
        // with a 200 status in the server log.
        _platform.Server.NextLine(l => l.StartsWith("POST /api/office/v2/chat/stop -> 200"));
    }

    [Fact]
    public void Chat_new_starts_the_next_send_in_a_new_chat()
    {
        using var office = SignedIn();
        var first = ChatId(Send(office, "Erste Frage"));
        // Without `chat.new`, a second send must reuse the first chat's session id.
        Assert.Equal(first, ChatId(Send(office, "Zweite Frage")));

        office.Send("{\"type\":\"chat.new\"}");
        Assert.Equal("new", office.Next("chat.reset").GetProperty("mode").GetString());
        Assert.NotEqual(first, ChatId(Send(office, "Dritte Frage")));
    }

    [Fact]
    public void Chat_clear_deletes_the_chat_on_the_platform()
    {
        using var office = SignedIn();
        var id = ChatId(Send(office, "Wegwerf-Frage"));

        office.Send("{\"type\":\"chat.clear\"}");
        Assert.Equal("clear", office.Next("chat.reset").GetProperty("mode").GetString());
        office.Send(Json(new { type = "chat.open", chatSessionId = id }));
        // Reopening the cleared id fails with an HTTP 404 from the platform, which shows the chat
        // was deleted there and not only forgotten by the pane.
        Assert.Contains("HTTP 404", office.Next("error").GetProperty("message").GetString());
    }

    [Fact]
    public void Chat_history_lists_the_chats_of_the_host()
    {
        using var office = SignedIn();
        var id = ChatId(Send(office, "Frage fuer die Liste"));

        office.Send("{\"type\":\"chat.history\"}");
        // The list sits one level deeper, under chats.chats, in the `chat.list` answer.
        var chat = office.Next("chat.list").GetProperty("chats").GetProperty("chats").EnumerateArray()
            .Single(c => c.GetProperty("chatSessionId").GetString() == id);
        // The chat's title is its first prompt, and its host is the host the pane was started with
        // (word by default).
        Assert.Equal(("Frage fuer die Liste", "word"), (chat.GetProperty("title").GetString(), chat.GetProperty("host").GetString()));
    }

    [Fact]
    public void Chat_open_loads_the_messages_and_the_next_send_continues_that_chat()
    {
        using var office = SignedIn();
        var id = ChatId(Send(office, "Alte Frage"));
        office.Send("{\"type\":\"chat.new\"}");
        // Sending in a different chat first means the later send only continues the old chat if
        // `chat.open` really switched to it.
        Send(office, "Andere Frage");

        office.Send(Json(new { type = "chat.open", chatSessionId = id }));
        var loaded = office.Next("chat.loaded");
        // The assistant message equals the user's because the platform echoes prompts.
        Assert.Equal(new[] { "user:Alte Frage", "assistant:Alte Frage" }, loaded.GetProperty("chat").GetProperty("messages").EnumerateArray()
            .Select(m => m.GetProperty("role").GetString() + ":" + m.GetProperty("content").GetString()));
        office.Send(Json(new { type = "chat.send", prompt = "Weiter" }));
        // After opening, `chat.start` already carries the opened id, unlike the null id of a fresh
        // chat.
        Assert.Equal(id, office.Next("chat.start").GetProperty("chatSessionId").GetString());
    }

    // ---------------------------------------------------------------- P7 client tools and previews

    [Fact]
    public void Tool_call_runs_on_the_open_document_and_its_result_goes_to_the_platform()
    {
        using var office = SignedIn();
        // A prompt made of a tool name followed by JSON arguments makes the platform ask the pane
        // to run that tool on the open document.
        office.Send(Json(new { type = "chat.send", prompt = "word_content {\"action\":\"get\"}" }));

        Assert.Equal("word_content", office.Next("tool.running").GetProperty("tool").GetString());
        Assert.True(office.Next("tool.done").GetProperty("success").GetBoolean());
        var result = Stream(office).Single(e => e.GetProperty("type").GetString() == "toolResult");
        // The tool result sent back to the platform contains the document's text, with paragraphs
        // joined by newlines.
        Assert.Contains("Quarterly report\nSales grew by twelve percent", result.GetProperty("data").GetString());
    }

    [Fact]
    public void Destructive_tool_comes_back_as_a_preview_that_its_token_applies()
    {
        using var office = SignedIn("excel");
        // Creates the name first so that the delete below has something to remove.
        office.Send(Json(new { type = "chat.send", prompt = "excel_name {\"action\":\"create\",\"name\":\"Budget\",\"address\":\"Sheet1!$A$1\"}" }));
        Assert.True(office.Next("tool.done").GetProperty("success").GetBoolean());
        Stream(office);
        office.Send(Json(new { type = "chat.send", prompt = "excel_name {\"action\":\"delete\",\"name\":\"Budget\"}" }));
        var preview = office.Next("tool.preview");
        Assert.True(preview.GetProperty("requiresConfirm").GetBoolean());
        // A destructive call does not run; it comes back as a preview whose diff starts with the
        // PANE_CONFIRM marker.
        Assert.StartsWith("PANE_CONFIRM: excel_name action=delete", preview.GetProperty("diff").GetString());
        var result = Stream(office).Single(e => e.GetProperty("type").GetString() == "toolResult");
        // The platform is told the call is waiting for confirmation in the pane, and that one
        // preview is queued.
        Assert.Contains("queuedForPaneConfirm=true queueDepth=1", result.GetProperty("data").GetString());

        office.Send(Json(new { type = "tool.applyPreview", confirmToken = preview.GetProperty("confirmToken").GetString() }));
        var applied = office.Next("tool.applied");
        // After the only queued preview is applied, none remain, and the pane then announces
        // `tool.preview.cleared`.
        Assert.Equal(("excel_name", 0), (applied.GetProperty("tool").GetString(), applied.GetProperty("remainingPreviews").GetInt32()));
        Assert.True(applied.GetProperty("success").GetBoolean(), applied.ToString());
        office.Next("tool.preview.cleared");
    }

    [Fact]
    public void Destructive_previews_queue_and_only_the_head_token_applies()
    {
        using var office = SignedIn("excel");
        office.Send(Json(new { type = "chat.send", prompt = "excel_name {\"action\":\"delete\",\"name\":\"Alt\"}" }));
        var head = office.Next("tool.preview");
        office.Next("chat.done");
        office.Send(Json(new { type = "chat.send", prompt = "excel_name {\"action\":\"delete\",\"name\":\"Neu\"}" }));
        var again = office.Next("tool.preview");
        // A second delete joins the queue at depth 2, but the pane keeps showing the head's token,
        // so the user always confirms the oldest preview first.
        Assert.Equal((2, head.GetProperty("confirmToken").GetString()), (again.GetProperty("queueDepth").GetInt32(), again.GetProperty("confirmToken").GetString()));
        office.Next("chat.done");

        office.Send("{\"type\":\"tool.applyPreview\"}");
        Assert.StartsWith("Pane confirmation required", office.Next("error").GetProperty("message").GetString());
        office.Send("{\"type\":\"tool.applyPreview\",\"confirmToken\":\"guessed\"}");
        // A missing token and a wrong token are both refused the same way, and the queue is left
        // untouched.
        Assert.StartsWith("Pane confirmation required", office.Next("error").GetProperty("message").GetString());

        office.Send(Json(new { type = "tool.applyPreview", confirmToken = head.GetProperty("confirmToken").GetString() }));
        // Applying the head leaves one preview, which the pane then shows under a fresh token
        // rather than reusing the head's.
        Assert.Equal(1, office.Next("tool.applied").GetProperty("remainingPreviews").GetInt32());
        var next = office.Next("tool.preview");
        Assert.Contains("name=Neu", next.GetProperty("diff").GetString());
        Assert.NotEqual(head.GetProperty("confirmToken").GetString(), next.GetProperty("confirmToken").GetString());
    }

    // ---------------------------------------------------------------- P8 files

    [Fact]
    public void Files_upload_by_path_and_by_base64_returns_file_ids()
    {
        using var office = SignedIn();
        var path = Path.Combine(_dataHome, "notes.txt");
        File.WriteAllText(path, "Notizen");
        // Mixes the two upload forms in one message: a file read from a local path and bytes given
        // inline as base64.
        office.Send(Json(new
        {
            type = "files.upload",
            files = new object[]
            {
                new { name = "notes.txt", path },
                new { name = "bytes.bin", contentBase64 = Convert.ToBase64String(new byte[] { 1, 2, 3 }) },
            },
        }));

        var files = office.Next("files.uploaded").GetProperty("files").EnumerateArray().ToList();
        // Returned files keep the order they were sent in, and every file id starts with "file_".
        Assert.Equal(new[] { "notes.txt", "bytes.bin" }, files.Select(f => f.GetProperty("name").GetString()));
        Assert.All(files, f => Assert.StartsWith("file_", f.GetProperty("fileId").GetString()));
    }

    [Fact]
    public void File_open_downloads_the_file_and_opens_it_in_the_host()
    {
        using var office = SignedIn();
        office.Send(Json(new { type = "files.upload", files = new[] { new { name = "Bericht Q3.docx", contentBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("docx-bytes")) } } }));
        var fileId = office.Next("files.uploaded").GetProperty("files")[0].GetProperty("fileId").GetString();

        office.Send(Json(new { type = "file.open", fileId }));
        var opened = office.Next("file.opened");
        // The pane writes one log file under the data home, and that log records where the
        // downloaded file was saved.
        var log = File.ReadAllText(Directory.GetFiles(Path.Combine(_dataHome, "RalvaLix", "MelnoRia", "logs")).Single());
        // bytes=10 is the UTF-8 length of "docx-bytes". The regex captures the local path after
        // the arrow.
        var local = System.Text.RegularExpressions.Regex.Match(log, $"file.open downloaded fileId={fileId} bytes=10 -> (.+)").Groups[1].Value.Trim();
        // The saved copy keeps the uploaded name, including its space, and holds the uploaded
        // bytes.
        Assert.Equal(("Bericht Q3.docx", "docx-bytes"), (Path.GetFileName(local), File.ReadAllText(local)));
        Assert.Equal("Bericht Q3.docx", opened.GetProperty("fileName").GetString());
    }

    // ---------------------------------------------------------------- P9-P11

    [Fact]
    public void Help_list_gives_the_articles_in_the_asked_language()
    {
        using var office = SignedIn();
        office.Send("{\"type\":\"help.list\",\"lang\":\"en\"}");
        // The articles list is nested under articles.articles in the answer.
        var articles = office.Next("help.articles").GetProperty("articles").GetProperty("articles").EnumerateArray();
        Assert.Equal(new[] { "Getting started", "Confirming previews" }, articles.Select(a => a.GetProperty("title").GetString()));
    }

    [Fact]
    public void Help_read_gives_the_article()
    {
        using var office = SignedIn();
        office.Send("{\"type\":\"help.read\",\"articleId\":\"previews\",\"lang\":\"de\"}");
        // With lang "de", the article body comes back in German.
        Assert.StartsWith("Löschende Änderungen", office.Next("help.article").GetProperty("article").GetProperty("body").GetString());
    }

    [Fact]
    public void Providers_load_gives_the_instance_providers()
    {
        using var office = SignedIn();
        office.Send("{\"type\":\"providers.load\"}");
        var data = office.Next("providers").GetProperty("data");
        // The providers belong to the instance chosen in `SignedIn`.
        Assert.Equal("i-alpha-main", data.GetProperty("instanceId").GetString());
        Assert.Equal(new[] { "swiss-private", "public-cloud" }, data.GetProperty("providers").EnumerateArray().Select(p => p.GetProperty("id").GetString()));
    }

    [Fact]
    public void Neutralize_preview_replaces_the_personal_data_of_the_text()
    {
        using var office = SignedIn();
        office.Send(Json(new { type = "neutralize.preview", text = "Mail an anna.meier@example.test bitte." }));
        var data = office.Next("neutralize.preview.result").GetProperty("data");
        // The email address in the text is replaced by a numbered placeholder, and the words
        // around it stay as they were.
        Assert.Equal("Mail an [EMAIL_1] bitte.", data.GetProperty("neutralizedText").GetString());
    }

    [Fact]
    public void Outline_confirm_confirms_the_outline_on_the_platform()
    {
        using var office = SignedIn();
        office.Send("{\"type\":\"outline.confirm\",\"outlineId\":\"ol-7\",\"confirmToken\":\"tok\"}");
        Assert.Equal("ol-7", office.Next("outline.confirmed").GetProperty("outlineId").GetString());
        // The confirm request is checked in the server log on the v1 outline route, with the
        // outline id in the path.
        _platform.Server.NextLine(l => l.StartsWith("POST /api/office/v1/outline/ol-7/confirm -> 200"));
    }

    // ---------------------------------------------------------------- error paths

    [Fact]
    public void Chat_send_while_unpaid_answers_billing_blocked_without_streaming()
    {
        using var office = SignedIn(paid: false);
        office.Send(Json(new { type = "chat.send", prompt = "Hallo" }));
        // Waits for either answer, so that a stream started by mistake fails the type check below
        // instead of timing out.
        var blocked = office.NextLine(l => l.Contains("\"type\":\"billing.blocked\"") || l.Contains("\"type\":\"chat.start\""));
        Assert.Equal("billing.blocked", blocked.GetProperty("type").GetString());
        // The upgrade link names the mandate chosen at sign-in.
        Assert.EndsWith("mandateId=m-alpha", blocked.GetProperty("upgradeUrl").GetString());
    }

    [Fact]
    public void Chat_send_with_an_empty_prompt_is_an_error()
    {
        using var office = SignedIn();
        // A prompt made only of spaces counts as empty.
        office.Send("{\"type\":\"chat.send\",\"prompt\":\"  \"}");
        Assert.Equal("Prompt is empty", office.Next("error").GetProperty("message").GetString());
    }

    [Fact]
    public void Upload_of_a_missing_file_is_an_upload_error()
    {
        using var office = SignedIn();
        office.Send(Json(new { type = "files.upload", files = new[] { new { name = "weg.txt", path = Path.Combine(_dataHome, "weg.txt") } } }));
        // A path that does not exist, with no base64 to fall back on, fails the upload with
        // `files.uploadError`, not a plain error.
        Assert.Equal("File 'weg.txt' has neither a readable path nor contentBase64.", office.Next("files.uploadError").GetProperty("message").GetString());
    }

    [Fact]
    public void Update_install_is_refused_while_a_chat_runs()
    {
        using var office = SignedIn();
        // As in the stop test, the long prompt keeps the chat running while the update request
        // arrives.
        office.Send(Json(new { type = "chat.send", prompt = new string('x', 20000) }));
        Delta(office);
        office.Send("{\"type\":\"update.install\"}");
        Assert.Equal("Update nicht während eines laufenden Chats.", office.Next("error").GetProperty("message").GetString());
    }

    [Theory]
    [InlineData("{\"type\":\"chat.open\"}", "chat.open missing chatSessionId")]
    [InlineData("{\"type\":\"help.read\"}", "help.read missing articleId")]
    [InlineData("{\"type\":\"outline.confirm\",\"confirmToken\":\"t\"}", "outline.confirm requires outlineId")]
    [InlineData("{\"type\":\"file.open\",\"fileName\":\"a.docx\"}", "file.open requires fileId")]
    [InlineData("{\"type\":\"tool.applyPreview\",\"confirmToken\":\"t\"}", "No pending preview to apply.")]
    public void A_message_without_what_its_job_needs_is_an_error(string message, string error)
    {
        using var office = StandIn.Office("word", _dataHome);
        office.Next("host.info");
        office.Send(message);
        Assert.Equal(error, office.Next("error").GetProperty("message").GetString());
    }

    // ---------------------------------------------------------------- helpers

    /// <summary>
    /// Signed in as a user does it, with what a browser and the first sign-in do (auth.login can't open a browser under
    /// Mono) done by Core's own classes into the pane's per-user folder: the pane restores the session, the page picks
    /// a tenant, and bootstrap ends with the tenant's providers.
    /// </summary>
    private StandIn SignedIn(string host = "word", bool paid = true)
    {
        // The session must be written into the data home before the pane starts, because the pane
        // restores it at start-up.
        _platform.SignIn(_dataHome);

        // The paid flag is set before the pane starts, so that everything after sign-in sees the
        // requested billing state.
        _platform.Test("paid", paid ? "{\"paid\":true}" : "{\"paid\":false}");
        var office = StandIn.Office(host, _dataHome);
        office.Next("host.info");
        // The pane asks the page to pick a tenant only after `ui.ready`.
        office.Send("{\"type\":\"ui.ready\"}");
        office.Next("auth.selectInstance");
        office.Send(Instance);
        office.Next("bootstrap");
        // Waiting for `providers` means bootstrap has finished, so every test starts from a fully
        // loaded pane.
        office.Next("providers");
        return office;
    }

    /// <summary>
    /// Serializes anonymous objects, whose property names, as written, become the message's field
    /// names.
    /// </summary>
    private static string Json(object message) => JsonSerializer.Serialize(message);

    /// <summary>Sends the prompt and returns the platform's stream events up to chat.done.</summary>
    private static List<JsonElement> Send(StandIn office, string prompt)
    {
        office.Send(Json(new { type = "chat.send", prompt }));
        return Stream(office);
    }

    private static List<JsonElement> Stream(StandIn office)
    {
        var events = new List<JsonElement>();
        while (true)
        {
            // Other lines, such as tool notices, are skipped; only stream events, the end of the
            // stream and errors are taken.
            var line = office.NextLine(l => l.StartsWith("{\"type\":\"chat.event\"") || l.StartsWith("{\"type\":\"chat.done\"") || l.StartsWith("{\"type\":\"error\""));
            var type = line.GetProperty("type").GetString();
            // Any error in the stream fails the test at once.
            Assert.NotEqual("error", type);
            if (type == "chat.done")
                return events;
            // Each payload is a JSON string holding the platform's event. Clone gives an element
            // that stays usable independently of the parsed document.
            events.Add(JsonDocument.Parse(line.GetProperty("payload").GetString()!).RootElement.Clone());
        }
    }

    /// <summary>Waits for the first answer text: by then the pane holds the stream's chat id.</summary>
    private static void Delta(StandIn office) => office.Next("chat.event", e => e.GetProperty("payload").GetString()!.Contains("\"delta\""));

    /// <summary>
    /// The first event is the start event, which carries the chat's session id.
    /// </summary>
    private static string ChatId(List<JsonElement> events) => events[0].GetProperty("chatSessionId").GetString()!;
}
