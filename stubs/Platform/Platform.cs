// Stand-in for the GARVARIO platform that the `dev` environment preset names (API on http://localhost:8000, web on
// http://localhost:8080): the server side of what MelnoRia.Core's OfficeApiClient and LoopbackAuthServer call. It keeps
// everything in memory; users, mandates, instances and providers come from tenants.json, UI strings from i18n.json,
// help articles from help.json (all beside the exe). Every token is issued here and checked here.
//
// Start: mono stubs/Platform/bin/Debug/net48/Platform.exe [--api-port 8000] [--web-port 8080] [--access-ttl 3600]
//
// Web:  GET /office/welcome?officeRedirectUri=..&codeChallenge=..&codeChallengeMethod=S256 -> 302 to officeRedirectUri
//       with ?code=<one-time code bound to the challenge and the signed-in user> (or ?error=.. when set by /test/login);
//       GET /billing, /ralvalix-terms.html, /ralvalix-privacy.html -> plain HTML.
// API:  api/office/v1/auth/exchange|refresh, instances, bootstrap, entitlements, providers, neutralize/preview,
//       files/upload, files/{id}/download, outline/{id}/confirm; api/i18n/sets/{code}; api/help/articles[/{id}];
//       api/office/v2/chat/stream|stop|tool-result, chats, chats/{id}/messages, DELETE chats/{id}.
// Test-only calls (API port; what a test may change, nothing else can):
//       POST /test/paid {"paid":true}            entitlements paid / unpaid (unpaid at start)
//       POST /test/login {"user":"ben.keller","error":"mfa_required"}
//                                                user that the login page signs in from now on (first user of
//                                                tenants.json at start); error: the next login answers this error
//       POST /test/token-lifetime {"seconds":5}  lifetime of access tokens issued from now on (--access-ttl at start)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Platform
{
    public sealed class User
    {
        public string Id { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string Language { get; set; }
        public List<Mandate> Mandates { get; set; } = new List<Mandate>();
    }

    public sealed class Mandate
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Plan { get; set; }
        public double Balance { get; set; }
        public List<Instance> Instances { get; set; } = new List<Instance>();
    }

    public sealed class Instance
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public JsonElement Providers { get; set; }
    }

    sealed class HttpError : Exception
    {
        public readonly int Status;
        public HttpError(int status, string message) : base(message) { Status = status; }
    }

    sealed class Chat
    {
        public string Id, UserId, InstanceId, Host, ItemKey, Title;
        public DateTime Created, Updated;
        public List<Dictionary<string, object>> Messages = new List<Dictionary<string, object>>();
        public CancellationTokenSource Stop;
    }

    sealed class StoredFile
    {
        public string Id, UserId, Name;
        public byte[] Data;
    }

    sealed class PendingTool
    {
        public string ChatId, UserId, ToolName;
        public TaskCompletionSource<JsonElement> Result = new TaskCompletionSource<JsonElement>();
    }

    static class Program
    {
        static readonly object Gate = new object();
        static readonly JsonSerializerOptions ReadOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        static readonly Regex ToolPrompt = new Regex(@"^\s*((?:word|excel|powerpoint|outlook)_[a-z]+)\s+(\{.*\})\s*$", RegexOptions.Singleline);

        static int _apiPort = 8000, _webPort = 8080, _accessTtl = 3600;
        static List<User> _users;
        static JsonElement _i18n, _help;
        static bool _paid;
        static string _loginUser, _nextLoginError;
        static readonly Dictionary<string, (string Challenge, string UserId, DateTime Expires)> _codes = new Dictionary<string, (string, string, DateTime)>();
        static readonly Dictionary<string, (string UserId, DateTime Expires)> _access = new Dictionary<string, (string, DateTime)>();
        static readonly Dictionary<string, string> _refresh = new Dictionary<string, string>();
        static readonly Dictionary<string, Chat> _chats = new Dictionary<string, Chat>();
        static readonly Dictionary<string, StoredFile> _files = new Dictionary<string, StoredFile>();
        static readonly Dictionary<string, PendingTool> _pendingTools = new Dictionary<string, PendingTool>();

        static int Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--api-port": _apiPort = int.Parse(args[i + 1]); break;
                    case "--web-port": _webPort = int.Parse(args[i + 1]); break;
                    case "--access-ttl": _accessTtl = int.Parse(args[i + 1]); break;
                    default: Console.Error.WriteLine("usage: Platform.exe [--api-port N] [--web-port N] [--access-ttl SECONDS]"); return 2;
                }
            }
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            using (var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "tenants.json"))))
                _users = JsonSerializer.Deserialize<List<User>>(doc.RootElement.GetProperty("users").GetRawText(), ReadOptions);
            _i18n = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "i18n.json"))).RootElement;
            _help = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "help.json"))).RootElement;
            _loginUser = _users[0].Username;

            var listener = new HttpListener();
            foreach (var port in new[] { _apiPort, _webPort })
            {
                listener.Prefixes.Add($"http://localhost:{port}/");
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            }
            listener.Start();
            Console.WriteLine($"Platform stand-in: API http://localhost:{_apiPort} web http://localhost:{_webPort} (access tokens {_accessTtl}s, unpaid)");
            while (true)
            {
                var ctx = listener.GetContext();
                Task.Run(() => Handle(ctx));
            }
        }

        static void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            // One request a connection: Mono's clients otherwise reuse a pooled connection the listener has already
            // dropped, and the next request fails with "The server returned an invalid or unrecognized response".
            ctx.Response.KeepAlive = false;
            var path = req.Url.AbsolutePath.TrimEnd('/');
            try
            {
                if (req.Url.Port == _webPort)
                    Web(ctx, path);
                else
                    Api(ctx, req.HttpMethod + " " + path);
            }
            catch (HttpError e)
            {
                Json(ctx, e.Status, new { detail = e.Message });
            }
            catch (Exception e)
            {
                Console.WriteLine("  ! " + e);
                try { Json(ctx, 500, new { detail = e.Message }); } catch { /* response already started */ }
            }
            Console.WriteLine($"{req.HttpMethod} {req.Url.PathAndQuery} -> {ctx.Response.StatusCode}");
        }

        // ---------------------------------------------------------------- web

        static void Web(HttpListenerContext ctx, string path)
        {
            var q = ctx.Request.QueryString;
            switch (path)
            {
                case "/office/welcome":
                    var redirect = q["officeRedirectUri"];
                    if (string.IsNullOrWhiteSpace(redirect))
                        throw new HttpError(400, "officeRedirectUri is required");
                    string query;
                    lock (Gate)
                    {
                        if (_nextLoginError != null)
                        {
                            query = "error=" + Uri.EscapeDataString(_nextLoginError);
                            _nextLoginError = null;
                        }
                        else if (string.IsNullOrWhiteSpace(q["codeChallenge"]) || q["codeChallengeMethod"] != "S256")
                            query = "error=invalid_request";
                        else
                        {
                            var code = NewToken();
                            _codes[code] = (q["codeChallenge"], _users.First(u => u.Username == _loginUser).Id, DateTime.UtcNow.AddMinutes(5));
                            query = "code=" + Uri.EscapeDataString(code);
                        }
                    }
                    ctx.Response.Redirect(redirect + (redirect.Contains("?") ? "&" : "?") + query);
                    ctx.Response.Close();
                    return;
                case "/billing":
                    var mandate = _users.SelectMany(u => u.Mandates).FirstOrDefault(m => m.Id == q["mandateId"]);
                    Html(ctx, "GARVARIO billing", mandate == null
                        ? "No mandate given."
                        : $"Mandate {WebUtility.HtmlEncode(mandate.Label)}: subscription {(_paid ? "active, plan " + mandate.Plan : "unpaid")}.");
                    return;
                case "/ralvalix-terms.html":
                    Html(ctx, "RalvaLix terms of use", "Terms of use for MelnoRia.");
                    return;
                case "/ralvalix-privacy.html":
                    Html(ctx, "RalvaLix privacy policy", "Privacy policy for MelnoRia.");
                    return;
            }
            throw new HttpError(404, "not found");
        }

        static void Html(HttpListenerContext ctx, string title, string text)
        {
            Send(ctx, 200, "text/html; charset=utf-8",
                Encoding.UTF8.GetBytes($"<html><head><title>{title}</title></head><body><h1>{title}</h1><p>{text}</p></body></html>"));
        }

        // ---------------------------------------------------------------- API

        static void Api(HttpListenerContext ctx, string route)
        {
            var req = ctx.Request;
            string arg;
            switch (route)
            {
                case "POST /api/office/v1/auth/exchange":
                    {
                        var body = Body(req);
                        var code = Str(body, "code");
                        var verifier = Str(body, "codeVerifier");
                        (string Challenge, string UserId, DateTime Expires) entry;
                        lock (Gate)
                        {
                            // A code counts as used from its first exchange, right or wrong.
                            if (code == null || !_codes.TryGetValue(code, out entry))
                                throw new HttpError(400, "invalid_grant: unknown or used code");
                            _codes.Remove(code);
                        }
                        if (entry.Expires < DateTime.UtcNow)
                            throw new HttpError(400, "invalid_grant: code expired");
                        if (verifier == null || S256(verifier) != entry.Challenge)
                            throw new HttpError(400, "invalid_grant: code verifier does not match the challenge");
                        Json(ctx, 200, IssueTokens(entry.UserId));
                        return;
                    }
                case "POST /api/office/v1/auth/refresh":
                    {
                        var rt = Str(Body(req), "refreshToken");
                        string userId;
                        lock (Gate)
                        {
                            if (rt == null || !_refresh.TryGetValue(rt, out userId))
                                throw new HttpError(401, "invalid refresh token");
                            _refresh.Remove(rt);
                        }
                        Json(ctx, 200, IssueTokens(userId));
                        return;
                    }
                case "POST /test/paid":
                    _paid = Body(req).TryGetProperty("paid", out var paid) && paid.ValueKind == JsonValueKind.True;
                    Json(ctx, 200, new { paid = _paid });
                    return;
                case "POST /test/login":
                    {
                        var body = Body(req);
                        lock (Gate)
                        {
                            var user = Str(body, "user");
                            if (user != null)
                                _loginUser = _users.Any(u => u.Username == user) ? user : throw new HttpError(404, "unknown user " + user);
                            _nextLoginError = Str(body, "error");
                        }
                        Json(ctx, 200, new { user = _loginUser, error = _nextLoginError });
                        return;
                    }
                case "POST /test/token-lifetime":
                    _accessTtl = Body(req).TryGetProperty("seconds", out var seconds) && seconds.TryGetInt32(out var ttl)
                        ? ttl
                        : throw new HttpError(422, "seconds (integer) is required");
                    Json(ctx, 200, new { seconds = _accessTtl });
                    return;
            }
            if (Match(route, "GET /api/i18n/sets/*", out arg))
            {
                if (!_i18n.TryGetProperty(arg, out var entries))
                    throw new HttpError(404, "no i18n set " + arg);
                Json(ctx, 200, new { code = arg, entries });
                return;
            }

            var me = Authorize(req);
            switch (route)
            {
                case "GET /api/office/v1/instances":
                    object list;
                    lock (Gate)
                        list = new
                        {
                            instances = me.Mandates.SelectMany(m => m.Instances.Select(i => new
                            {
                                mandateId = m.Id, mandateLabel = m.Label, instanceId = i.Id, instanceLabel = i.Label,
                            })).ToList(),
                            mandatesWithoutInstance = me.Mandates.Where(m => m.Instances.Count == 0)
                                .Select(m => new { mandateId = m.Id, mandateLabel = m.Label }).ToList(),
                        };
                    Json(ctx, 200, list);
                    return;
                case "GET /api/office/v1/bootstrap":
                    {
                        var (m, i) = Tenant(me, req, activate: true);
                        Json(ctx, 200, new
                        {
                            user = new { id = me.Id, username = me.Username, email = me.Email, language = me.Language },
                            mandate = new { id = m.Id, label = m.Label },
                            instance = new { id = i.Id, label = i.Label },
                            entitlements = Entitlements(m),
                        });
                        return;
                    }
                case "GET /api/office/v1/entitlements":
                    Json(ctx, 200, Entitlements(Tenant(me, req).Mandate));
                    return;
                case "GET /api/office/v1/providers":
                    {
                        var i = Tenant(me, req).Instance;
                        Json(ctx, 200, new { instanceId = i.Id, providers = i.Providers });
                        return;
                    }
                case "POST /api/office/v1/neutralize/preview":
                    Tenant(me, req);
                    Json(ctx, 200, Neutralize(Str(Body(req), "text") ?? throw new HttpError(422, "text is required")));
                    return;
                case "POST /api/office/v1/files/upload":
                    Upload(ctx, me);
                    return;
                case "GET /api/help/articles":
                    Json(ctx, 200, new
                    {
                        articles = HelpFor(ctx.Request.QueryString["lang"])
                            .Select(a => new { id = Str(a, "id"), title = Str(a, "title"), summary = Str(a, "summary") }).ToList(),
                    });
                    return;
                case "POST /api/office/v2/chat/stream":
                    ChatStream(ctx, me);
                    return;
                case "POST /api/office/v2/chat/stop":
                    {
                        var chat = ChatOf(me, Str(Body(req), "chatSessionId"));
                        CancellationTokenSource stop;
                        lock (Gate) { stop = chat.Stop; chat.Stop = null; }
                        stop?.Cancel();
                        Json(ctx, 200, new { chatSessionId = chat.Id, stopped = stop != null });
                        return;
                    }
                case "POST /api/office/v2/chat/tool-result":
                    {
                        var body = Body(req);
                        var id = Str(body, "toolCallId");
                        PendingTool pending;
                        lock (Gate)
                        {
                            if (id == null || !_pendingTools.TryGetValue(id, out pending) || pending.UserId != me.Id
                                || pending.ChatId != Str(body, "chatSessionId"))
                                throw new HttpError(404, "no pending tool call " + id);
                            _pendingTools.Remove(id);
                        }
                        Console.WriteLine($"  tool-result {id} {pending.ToolName}: {body.GetRawText()}");
                        pending.Result.TrySetResult(body.Clone());
                        Json(ctx, 200, new { toolCallId = id, accepted = true });
                        return;
                    }
                case "GET /api/office/v2/chats":
                    {
                        var i = Tenant(me, req).Instance;
                        string itemKey = req.QueryString["itemKey"], host = req.QueryString["host"];
                        object chats;
                        lock (Gate)
                            chats = new
                            {
                                chats = _chats.Values
                                    .Where(c => c.UserId == me.Id && c.InstanceId == i.Id
                                        && (itemKey == null || c.ItemKey == itemKey) && (host == null || c.Host == host))
                                    .OrderByDescending(c => c.Updated)
                                    .Select(c => new
                                    {
                                        chatSessionId = c.Id, title = c.Title, host = c.Host, itemKey = c.ItemKey,
                                        createdAt = c.Created.ToString("o"), updatedAt = c.Updated.ToString("o"),
                                        messageCount = c.Messages.Count,
                                    }).ToList(),
                            };
                        Json(ctx, 200, chats);
                        return;
                    }
            }
            if (Match(route, "GET /api/office/v1/files/*/download", out arg))
            {
                StoredFile file;
                lock (Gate)
                    if (!_files.TryGetValue(arg, out file) || file.UserId != me.Id)
                        throw new HttpError(404, "no file " + arg);
                var ascii = Regex.Replace(file.Name, @"[^\x20-\x7e]|""", "_");
                ctx.Response.AddHeader("Content-Disposition",
                    $"attachment; filename=\"{ascii}\"; filename*=UTF-8''{Uri.EscapeDataString(file.Name)}");
                Send(ctx, 200, "application/octet-stream", file.Data);
                return;
            }
            if (Match(route, "POST /api/office/v1/outline/*/confirm", out arg))
            {
                Tenant(me, req);
                Json(ctx, 200, new { outlineId = arg, confirmToken = Str(Body(req), "confirmToken"), status = "confirmed" });
                return;
            }
            if (Match(route, "GET /api/help/articles/*", out arg))
            {
                var article = HelpFor(ctx.Request.QueryString["lang"]).FirstOrDefault(a => Str(a, "id") == arg);
                if (article.ValueKind != JsonValueKind.Object)
                    throw new HttpError(404, "no help article " + arg);
                Json(ctx, 200, article);
                return;
            }
            if (Match(route, "GET /api/office/v2/chats/*/messages", out arg))
            {
                var chat = ChatOf(me, arg);
                object messages;
                lock (Gate)
                    messages = new { chatSessionId = chat.Id, title = chat.Title, host = chat.Host, itemKey = chat.ItemKey, messages = chat.Messages.ToList() };
                Json(ctx, 200, messages);
                return;
            }
            if (Match(route, "DELETE /api/office/v2/chats/*", out arg))
            {
                var chat = ChatOf(me, arg);
                CancellationTokenSource stop;
                lock (Gate)
                {
                    _chats.Remove(chat.Id);
                    stop = chat.Stop;
                }
                stop?.Cancel();
                Json(ctx, 200, new { chatSessionId = chat.Id, deleted = true });
                return;
            }
            throw new HttpError(404, "not found");
        }

        // ---------------------------------------------------------------- auth and tenants

        static object IssueTokens(string userId)
        {
            var access = NewToken();
            var refresh = NewToken();
            int ttl;
            lock (Gate)
            {
                ttl = _accessTtl;
                _access[access] = (userId, DateTime.UtcNow.AddSeconds(ttl));
                _refresh[refresh] = userId;
            }
            return new { accessToken = access, refreshToken = refresh, expiresIn = ttl, tokenType = "Bearer" };
        }

        static User Authorize(HttpListenerRequest req)
        {
            var header = req.Headers["Authorization"] ?? "";
            var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7).Trim() : null;
            lock (Gate)
            {
                if (token == null || !_access.TryGetValue(token, out var entry))
                    throw new HttpError(401, "invalid access token");
                if (entry.Expires <= DateTime.UtcNow)
                    throw new HttpError(401, "access token expired");
                return _users.First(u => u.Id == entry.UserId);
            }
        }

        /// <summary>
        /// The mandate and instance named by X-Mandate-Id / X-Instance-Id, among the user's own. Bootstrap with a
        /// mandate that has no instance yet (listed as mandatesWithoutInstance) activates one for it.
        /// </summary>
        static (Mandate Mandate, Instance Instance) Tenant(User me, HttpListenerRequest req, bool activate = false)
        {
            string mandateId = req.Headers["X-Mandate-Id"], instanceId = req.Headers["X-Instance-Id"];
            lock (Gate)
            {
                if (!string.IsNullOrEmpty(instanceId))
                {
                    var m = me.Mandates.FirstOrDefault(x => x.Instances.Any(i => i.Id == instanceId)
                        && (string.IsNullOrEmpty(mandateId) || x.Id == mandateId))
                        ?? throw new HttpError(403, $"instance {instanceId} is not available to {me.Username}");
                    return (m, m.Instances.First(i => i.Id == instanceId));
                }
                if (string.IsNullOrEmpty(mandateId))
                    throw new HttpError(400, "X-Mandate-Id or X-Instance-Id is required");
                var mandate = me.Mandates.FirstOrDefault(x => x.Id == mandateId)
                    ?? throw new HttpError(403, $"mandate {mandateId} is not available to {me.Username}");
                if (mandate.Instances.Count == 0)
                {
                    if (!activate)
                        throw new HttpError(404, $"mandate {mandateId} has no MelnoRia instance");
                    mandate.Instances.Add(new Instance { Id = "i-" + NewToken().Substring(0, 8), Label = "MelnoRia", Providers = JsonDocument.Parse("[]").RootElement });
                }
                return (mandate, mandate.Instances[0]);
            }
        }

        static object Entitlements(Mandate m) => new
        {
            billingBlocked = !_paid,
            planKey = _paid ? m.Plan : null,
            subscriptionStatus = _paid ? "active" : "unpaid",
            trialEndsAt = (string)null,
            availableBalance = _paid ? m.Balance : 0,
            currency = "CHF",
            upgradeUrl = UpgradeUrl(m),
        };

        static string UpgradeUrl(Mandate m) =>
            $"http://localhost:{_webPort}/billing?tab=subscription&source=office&mandateId={Uri.EscapeDataString(m.Id)}";

        static string S256(string verifier)
        {
            using (var sha = SHA256.Create())
                return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        }

        static string NewToken()
        {
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return Base64Url(bytes);
        }

        static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        // ---------------------------------------------------------------- chat

        static Chat ChatOf(User me, string id)
        {
            lock (Gate)
                return id != null && _chats.TryGetValue(id, out var chat) && chat.UserId == me.Id
                    ? chat
                    : throw new HttpError(404, "no chat " + id);
        }

        /// <summary>
        /// Streams the prompt back as SSE `data:` events. A prompt `<host>_<resource> {json args}` is instead asked of the
        /// client as a toolCall; the stream waits for its chat/tool-result and then streams the result text back.
        /// </summary>
        static void ChatStream(HttpListenerContext ctx, User me)
        {
            var req = ctx.Request;
            var (mandate, instance) = Tenant(me, req);
            var body = Body(req);
            if (!_paid)
            {
                Json(ctx, 402, new
                {
                    detail = new { code = "billing_blocked", message = "Budget exhausted. Upgrade to continue using MelnoRia.", upgradeUrl = UpgradeUrl(mandate) },
                });
                return;
            }
            var prompt = Str(body, "prompt");
            if (string.IsNullOrWhiteSpace(prompt))
                throw new HttpError(422, "prompt is required");

            Chat chat;
            var stop = new CancellationTokenSource();
            lock (Gate)
            {
                var id = Str(body, "chatSessionId");
                var newChat = body.TryGetProperty("newChat", out var nc) && nc.ValueKind == JsonValueKind.True;
                if (newChat || id == null || !_chats.TryGetValue(id, out chat) || chat.UserId != me.Id || chat.InstanceId != instance.Id)
                {
                    chat = new Chat
                    {
                        Id = "chat_" + NewToken().Substring(0, 16), UserId = me.Id, InstanceId = instance.Id,
                        Host = Str(body, "host"), ItemKey = Str(body, "itemKey"),
                        Title = prompt.Length > 60 ? prompt.Substring(0, 60) : prompt, Created = DateTime.UtcNow,
                    };
                    _chats[chat.Id] = chat;
                }
                chat.Stop?.Cancel();
                chat.Stop = stop;
                chat.Updated = DateTime.UtcNow;
                chat.Messages.Add(Message("user", prompt));
            }

            var resp = ctx.Response;
            resp.StatusCode = 200;
            resp.ContentType = "text/event-stream";
            resp.SendChunked = true;
            resp.AddHeader("Cache-Control", "no-cache");
            resp.AddHeader("X-Chat-Session-Id", chat.Id);
            string toolCallId = null;
            try
            {
                Event(resp, new Dictionary<string, object>
                {
                    ["type"] = "start", ["chatSessionId"] = chat.Id, ["host"] = chat.Host, ["itemKey"] = chat.ItemKey,
                    ["privacyMode"] = Raw(body, "privacyMode"), ["priority"] = Raw(body, "priority"),
                    ["allowedProviders"] = Raw(body, "allowedProviders"), ["fileIds"] = Raw(body, "fileIds"),
                });
                var answer = prompt;
                if (ToolCall(prompt, out var toolName, out var args))
                {
                    toolCallId = "call_" + NewToken().Substring(0, 16);
                    var pending = new PendingTool { ChatId = chat.Id, UserId = me.Id, ToolName = toolName };
                    lock (Gate)
                        _pendingTools[toolCallId] = pending;
                    Event(resp, new Dictionary<string, object>
                    {
                        ["type"] = "toolCall", ["chatSessionId"] = chat.Id, ["toolCallId"] = toolCallId,
                        ["toolName"] = pending.ToolName, ["executionHost"] = "client", ["args"] = args,
                    });
                    var done = Task.WhenAny(pending.Result.Task, Task.Delay(TimeSpan.FromMinutes(10), stop.Token)).Result;
                    if (done != pending.Result.Task)
                        throw new OperationCanceledException();
                    var result = pending.Result.Task.Result;
                    var success = result.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;
                    answer = success ? Str(result, "data") ?? "" : "Error: " + Str(result, "error");
                    Event(resp, new Dictionary<string, object>
                    {
                        ["type"] = "toolResult", ["chatSessionId"] = chat.Id, ["toolCallId"] = toolCallId,
                        ["toolName"] = pending.ToolName, ["success"] = success, ["data"] = Str(result, "data"), ["error"] = Str(result, "error"),
                    });
                    lock (Gate)
                    {
                        var m = Message("tool", answer);
                        m["toolCallId"] = toolCallId;
                        m["toolName"] = pending.ToolName;
                        m["success"] = success;
                        chat.Messages.Add(m);
                    }
                }
                for (int i = 0; i < answer.Length; i += 24)
                {
                    if (stop.IsCancellationRequested)
                        throw new OperationCanceledException();
                    Event(resp, new Dictionary<string, object>
                    {
                        ["type"] = "delta", ["chatSessionId"] = chat.Id, ["text"] = answer.Substring(i, Math.Min(24, answer.Length - i)),
                    });
                    Thread.Sleep(20);
                }
                lock (Gate)
                {
                    chat.Messages.Add(Message("assistant", answer));
                    chat.Updated = DateTime.UtcNow;
                }
                Event(resp, new Dictionary<string, object> { ["type"] = "done", ["chatSessionId"] = chat.Id });
            }
            catch (OperationCanceledException)
            {
                TryEvent(resp, new Dictionary<string, object> { ["type"] = "stopped", ["chatSessionId"] = chat.Id });
            }
            catch (Exception e) when (e is HttpListenerException || e is IOException)
            {
                Console.WriteLine("  chat stream closed by the client: " + e.Message);
            }
            finally
            {
                lock (Gate)
                {
                    if (toolCallId != null)
                        _pendingTools.Remove(toolCallId);
                    if (chat.Stop == stop)
                        chat.Stop = null;
                }
                try { resp.Close(); } catch { /* client gone */ }
            }
        }

        /// <summary>True for a prompt `<host>_<resource> {json object}`; any other prompt is streamed back.</summary>
        static bool ToolCall(string prompt, out string toolName, out JsonElement args)
        {
            var m = ToolPrompt.Match(prompt);
            toolName = m.Groups[1].Value;
            args = default;
            if (!m.Success)
                return false;
            try { args = JsonDocument.Parse(m.Groups[2].Value).RootElement; }
            catch (JsonException) { return false; }
            return args.ValueKind == JsonValueKind.Object;
        }

        static Dictionary<string, object> Message(string role, string content) =>
            new Dictionary<string, object> { ["role"] = role, ["content"] = content, ["createdAt"] = DateTime.UtcNow.ToString("o") };

        static void Event(HttpListenerResponse resp, object payload)
        {
            var bytes = Encoding.UTF8.GetBytes("data: " + JsonSerializer.Serialize(payload) + "\n\n");
            resp.OutputStream.Write(bytes, 0, bytes.Length);
            resp.OutputStream.Flush();
        }

        static void TryEvent(HttpListenerResponse resp, object payload)
        {
            try { Event(resp, payload); } catch { /* client gone */ }
        }

        // ---------------------------------------------------------------- files, neutralize, help

        static void Upload(HttpListenerContext ctx, User me)
        {
            Tenant(me, ctx.Request);
            var contentType = ctx.Request.ContentType ?? "";
            var boundary = Regex.Match(contentType, @"boundary=""?([^"";]+)""?").Groups[1].Value;
            if (!contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) || boundary.Length == 0)
                throw new HttpError(415, "multipart/form-data expected");
            var ms = new MemoryStream();
            ctx.Request.InputStream.CopyTo(ms);
            // Latin-1 maps every byte to one char, so the body can be cut as a string and turned back into bytes.
            var latin1 = Encoding.GetEncoding(28591);
            var text = latin1.GetString(ms.ToArray());
            var delimiter = "--" + boundary;
            StoredFile stored = null;
            for (int pos = text.IndexOf(delimiter, StringComparison.Ordinal); pos >= 0;)
            {
                int start = pos + delimiter.Length;
                if (string.CompareOrdinal(text, start, "--", 0, 2) == 0)
                    break;
                start += 2;
                int next = text.IndexOf("\r\n" + delimiter, start, StringComparison.Ordinal);
                if (next < 0)
                    break;
                int headerEnd = text.IndexOf("\r\n\r\n", start, StringComparison.Ordinal);
                var headers = Encoding.UTF8.GetString(latin1.GetBytes(text.Substring(start, headerEnd - start)));
                var name = Regex.Match(headers, @"\bname=""?([^"";\r\n]+)").Groups[1].Value;
                if (name == "file")
                {
                    var star = Regex.Match(headers, @"filename\*=(?:utf-8'')?([^;\r\n]+)", RegexOptions.IgnoreCase);
                    var fileName = star.Success
                        ? Uri.UnescapeDataString(star.Groups[1].Value.Trim('"'))
                        : Regex.Match(headers, @"filename=""?([^"";\r\n]+)").Groups[1].Value;
                    stored = new StoredFile
                    {
                        Id = "file_" + NewToken().Substring(0, 16), UserId = me.Id,
                        Name = fileName.Length > 0 ? fileName : "upload.bin",
                        Data = latin1.GetBytes(text.Substring(headerEnd + 4, next - headerEnd - 4)),
                    };
                }
                pos = next + 2;
            }
            if (stored == null)
                throw new HttpError(422, "form field 'file' is required");
            lock (Gate)
                _files[stored.Id] = stored;
            Json(ctx, 200, new { file = new { id = stored.Id, name = stored.Name, size = stored.Data.Length } });
        }

        /// <summary>Replaces e-mail addresses, IBANs and phone numbers in the text with numbered placeholders.</summary>
        static object Neutralize(string text)
        {
            var replacements = new List<object>();
            var seen = new Dictionary<string, string>();
            var counts = new Dictionary<string, int>();
            var kinds = new[]
            {
                ("EMAIL", @"[\w.+-]+@[\w-]+(\.[\w-]+)+"),
                ("IBAN", @"\b[A-Z]{2}\d{2}(?: ?[A-Z0-9]{4}){3,7}(?: ?[A-Z0-9]{1,4})?\b"),
                ("PHONE", @"(?<!\w)\+?\d[\d /-]{7,}\d"),
            };
            var result = text;
            foreach (var (kind, pattern) in kinds)
            {
                result = Regex.Replace(result, pattern, m =>
                {
                    if (!seen.TryGetValue(m.Value, out var placeholder))
                    {
                        counts[kind] = counts.TryGetValue(kind, out var n) ? n + 1 : 1;
                        placeholder = $"[{kind}_{counts[kind]}]";
                        seen[m.Value] = placeholder;
                        replacements.Add(new { type = kind.ToLowerInvariant(), original = m.Value, placeholder });
                    }
                    return placeholder;
                });
            }
            return new { text, neutralizedText = result, replacements };
        }

        static List<JsonElement> HelpFor(string lang)
        {
            var all = _help.EnumerateArray().ToList();
            var code = string.IsNullOrWhiteSpace(lang) ? "de" : lang.Trim().ToLowerInvariant().Split('-', '_')[0];
            var list = all.Where(a => Str(a, "lang") == code).ToList();
            return list.Count > 0 ? list : all.Where(a => Str(a, "lang") == "de").ToList();
        }

        // ---------------------------------------------------------------- plumbing

        static bool Match(string route, string pattern, out string arg)
        {
            arg = null;
            var m = Regex.Match(route, "^" + Regex.Escape(pattern).Replace(@"\*", "([^/]+)") + "$");
            if (!m.Success)
                return false;
            arg = Uri.UnescapeDataString(m.Groups[1].Value);
            return true;
        }

        static JsonElement Body(HttpListenerRequest req)
        {
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
            {
                var raw = reader.ReadToEnd();
                try
                {
                    var root = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw).RootElement;
                    return root.ValueKind == JsonValueKind.Object ? root : throw new HttpError(422, "JSON object expected");
                }
                catch (JsonException e)
                {
                    throw new HttpError(422, "invalid JSON: " + e.Message);
                }
            }
        }

        static string Str(JsonElement el, string name) =>
            el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        static object Raw(JsonElement el, string name) => el.TryGetProperty(name, out var v) ? (object)v : null;

        static void Json(HttpListenerContext ctx, int status, object value)
        {
            Send(ctx, status, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(value));
        }

        static void Send(HttpListenerContext ctx, int status, string contentType, byte[] bytes)
        {
            var resp = ctx.Response;
            resp.StatusCode = status;
            resp.ContentType = contentType;
            if (status == 401)
                resp.AddHeader("WWW-Authenticate", "Bearer");
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
            resp.Close();
        }
    }
}
