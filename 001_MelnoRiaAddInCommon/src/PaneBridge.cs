/*
 * Connects a WebView2 task pane to the backend API client and to the Office host. JSON messages
 * from the pane enter through OnWebMessage, which dispatches on their "type". Most work is started
 * as background tasks, and results go back to the pane through Post, which marshals to the
 * control's thread. Sign-in either restores stored tokens or runs a browser login. It then chooses
 * a mandate and instance and bootstraps them, and the resulting ids scope later API calls. Chat
 * replies are streamed, and client-side tool calls found in the stream run against the host
 * surface; write previews wait in a queue until the pane applies them. StartAsync needs an
 * initialized CoreWebView2, and SetHostSurface should be called before any Office work.
 */
using System;
using MelnoRia.AddIn.Common.Tools;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MelnoRia.Core.Api;
using MelnoRia.Core.Auth;
using MelnoRia.Core.Config;
using MelnoRia.Core.Logging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MelnoRia.AddIn.Common
{
    /// <summary>
    /// Holds all per-pane state: auth progress, tenant ids, the running chat, the preview queue and
    /// cached entitlements. Dispose unhooks the pane, cancels any running chat and disposes the API
    /// client.
    /// </summary>
    public sealed class PaneBridge : IDisposable
    {
        /// <summary>
        /// Computed once when the type is first used and shared by every message that reports a
        /// version. The "+metadata" suffix is stripped by _readProductVersion.
        /// </summary>
        private static readonly string ProductVersion = _readProductVersion();

        private readonly WebView2 _webView;
        /// <summary>
        /// The same store instance is given to the API client in the constructor.
        /// CompleteAuthAfterTokensAsync reads tokens from it right after the client's code
        /// exchange, so both sides must share this one object.
        /// </summary>
        private readonly TokenStore _tokenStore = new TokenStore();
        /// <summary>
        /// Stays null until SetHostSurface is called. It is passed as-is to every Office read,
        /// status call and tool execution.
        /// </summary>
        private OfficeHostSurface _hostSurface;
        private OfficeApiClient _api;
        /// <summary>
        /// This class assigns one of four values: "signedOut", "signingIn", "selectingInstance" or
        /// "signedIn". Only "signedIn" is reported to the pane as loggedIn.
        /// </summary>
        private string _authState = "signedOut";
        /// <summary>
        /// Language code used for the i18n catalog and sent with each chat. It is replaced by the
        /// account language at bootstrap and reset to "de" by _setSignedOut.
        /// </summary>
        private string _userLanguage = "de";
        /// <summary>
        /// Mandate and instance ids from the last successful bootstrap. They are passed to nearly
        /// every API call, and both are null while signed out.
        /// </summary>
        private string _mandateId;
        private string _instanceId;
        /// <summary>
        /// Id of the chat whose stream is running right now, read by StopChatAsync. It is guarded
        /// by _chatLock and cleared when a chat begins and when it ends.
        /// </summary>
        private string _streamChatSessionId;
        /// <summary>
        /// The conversation the next send continues; unlike the stream id, it outlives a single
        /// send. New chat, clear chat, a changed open item, a tenant change and sign-out all set it
        /// to null.
        /// </summary>
        private string _sessionChatSessionId;
        /// <summary>
        /// Item key of the Office item that was open at the last send. A different key on a later
        /// send starts a new conversation.
        /// </summary>
        private string _sessionItemKey;
        /// <summary>
        /// Set by chat.new and chat.clear so that the next send asks the server for a new chat.
        /// _readChatOptions reads it and HandleChatAsync clears it.
        /// </summary>
        private bool _pendingNewChat;
        /// <summary>
        /// A non-null value means a chat is in flight; InstallDistUpdateAsync refuses to run while
        /// it is set.
        /// </summary>
        private CancellationTokenSource _chatCts;
        /// <summary>
        /// Guards _chatCts and _streamChatSessionId, which the handler thread, the chat task and
        /// StopChatAsync all touch.
        /// </summary>
        private readonly object _chatLock = new object();
        /// <summary>
        /// Prevents a second subscription to WebMessageReceived when StartAsync runs more than
        /// once.
        /// </summary>
        private bool _hooked;
        /// <summary>
        /// Records that a session load or login has begun, so a repeated ui.ready or auth.refresh
        /// only reposts state instead of restoring tokens again.
        /// </summary>
        private bool _sessionLoadStarted;
        private string _userLabel;
        /// <summary>
        /// Raw JSON of the latest entitlements. It is the single source for the entitlements in
        /// auth.state and billing.blocked, and it is patched locally by _markBillingBlockedLocal.
        /// </summary>
        private string _entitlementsJson;
        /// <summary>
        /// Raw instance-list JSON, kept only while the picker is open. PostAuthState includes it
        /// only in the "selectingInstance" state.
        /// </summary>
        private string _pendingInstancesJson;
        private readonly object _previewLock = new object();
        /// <summary>
        /// FIFO of write previews that are waiting for the pane. Only the head is shown and only
        /// the head can be applied; every access takes _previewLock.
        /// </summary>
        private readonly List<_PendingPreview> _previewQueue = new List<_PendingPreview>();
        /// <summary>
        /// Holds everything needed to rerun a previewed tool for real later. ConfirmToken is set
        /// only when RequiresConfirm is true.
        /// </summary>
        private sealed class _PendingPreview
        {
            public string ToolName = "";
            public string ArgsJson = "";
            public string ConfirmToken;
            public bool RequiresConfirm;
            public string Diff = "";
            public string ConfirmReason;
            public string ToolCallId;
        }

        /// <summary>
        /// The environment is resolved from the saved env file, which falls back to "dev". The
        /// WebView is only stored here, because CoreWebView2 may not exist yet.
        /// </summary>
        public PaneBridge(WebView2 webView)
        {
            _webView = webView ?? throw new ArgumentNullException(nameof(webView));
            _api = new OfficeApiClient(EnvironmentConfig.Resolve(LoadSavedEnv()), _tokenStore);
        }

        /// <summary>
        /// Must be called before messages that touch Office arrive, or null is passed to the Office
        /// helpers.
        /// </summary>
        public void SetHostSurface(OfficeHostSurface surface)
        {
            _hostSurface = surface ?? throw new ArgumentNullException(nameof(surface));
        }

        /// <summary>
        /// Call this after the WebView2 core has been created, otherwise it throws. host.info goes
        /// out first so the pane knows its host and environment before any auth state arrives.
        /// </summary>
        public async Task StartAsync()
        {
            if (_webView.CoreWebView2 == null)
            {
                throw new InvalidOperationException("WebView2 is not initialized");
            }

            if (!_hooked)
            {
                _webView.CoreWebView2.WebMessageReceived += OnWebMessage;
                _hooked = true;
            }

            Post(new { type = "host.info", host = OfficeHostContext.Host, env = _api.Environment.Name, version = ProductVersion });
            // The catalog is fetched in the background with the current language. BootstrapAsync
            // loads it again after it adopts the account language.
            _ = Task.Run(LoadI18nAsync);
            await EnsureSessionAsync();
            // The update check starts only after the session attempt finishes, so its
            // update.available message follows the auth messages.
            _ = Task.Run(CheckDistUpdateAsync);
        }

        /// <summary>
        /// Safe to call more than once: the unhook is guarded by _hooked, and cancelling an already
        /// cancelled chat does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_hooked && _webView.CoreWebView2 != null)
            {
                _webView.CoreWebView2.WebMessageReceived -= OnWebMessage;
                _hooked = false;
            }

            // Only cancels the chat. HandleChatAsync's finally block disposes the CTS when the
            // stream unwinds.
            _cancelChatLocal();
            _api.Dispose();
        }

        /// <summary>
        /// async void, because it is an event handler. Long operations are handed to Task.Run so
        /// the handler returns at once; only auth.refresh and ui.ready are awaited inline. Unknown
        /// types are ignored silently.
        /// </summary>
        private async void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // The document is disposed when the handler returns, so each case copies the
                // strings it needs before starting a task. No JsonElement is captured by the
                // background lambdas. A message without "type" throws here, and the outer catch
                // posts it as an error.
                using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                var root = doc.RootElement;
                var type = root.GetProperty("type").GetString();
                switch (type)
                {
                    case "auth.login":
                        // The OperationCanceledException caught below comes from LoginAsync's
                        // five-minute timeout, so it is reported as a timeout rather than a
                        // failure.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await LoginAsync();
                            }
                            catch (OperationCanceledException oce)
                            {
                                SupportLog.Warn("auth", $"Login timed out ({_api.Environment.Name})");
                                _setSignedOut();
                                PostAuthState();
                                Post(new { type = "error", message = $"Login timed out ({_api.Environment.Name} → {_api.Environment.ApiBaseUrl}). Finish sign-in in the browser within 5 minutes, or switch Environment in Settings." });
                            }
                            catch (Exception ex)
                            {
                                SupportLog.Error("auth", $"Login failed ({_api.Environment.Name})", ex);
                                _setSignedOut();
                                PostAuthState();
                                Post(new { type = "error", message = $"Login failed ({_api.Environment.Name} → {_api.Environment.ApiBaseUrl}): {_formatException(ex)}" });
                            }
                        });
                        break;
                    case "auth.selectInstance":
                        // An absent mandateId or instanceId stays null and is passed unchanged to
                        // BootstrapAsync.
                        var mandateId = root.TryGetProperty("mandateId", out var mEl) ? mEl.GetString() : null;
                        var instanceId = root.TryGetProperty("instanceId", out var iEl) ? iEl.GetString() : null;
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await BootstrapAsync(mandateId, instanceId);
                            }
                            catch (Exception ex)
                            {
                                SupportLog.Error("auth", "Instance select / bootstrap failed", ex);
                                // A failed selection goes back to the picker rather than signing
                                // out, so the user can pick again from the instance list that is
                                // still cached.
                                _authState = "selectingInstance";
                                PostAuthState();
                                Post(new { type = "error", message = $"Assist-Auswahl fehlgeschlagen: {_formatException(ex)}" });
                            }
                        });
                        break;
                    case "auth.switchTenant":
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await SwitchTenantAsync();
                            }
                            catch (Exception ex)
                            {
                                SupportLog.Error("auth", "Tenant switch failed", ex);
                                Post(new { type = "error", message = $"Mandantenwechsel fehlgeschlagen: {_formatException(ex)}" });
                            }
                        });
                        break;
                    case "auth.cancelSelect":
                        // Depending on TenantSwitchDecision this either restores the previous
                        // session or logs out completely.
                        _cancelTenantSelection();
                        break;
                    case "auth.logout":
                        Logout();
                        break;
                    case "env.set":
                        // A null "env" value falls back to "dev"; a missing property throws into
                        // the outer catch.
                        SetEnvironment(root.GetProperty("env").GetString() ?? "dev");
                        break;
                    case "open.billing":
                        _openBilling();
                        break;
                    case "billing.refresh":
                        // Failures are logged inside _refreshEntitlementsAsync and never reach the
                        // pane.
                        _ = Task.Run(async () => await _refreshEntitlementsAsync(CancellationToken.None));
                        break;
                    case "open.legal":
                        var docKindEl = root.TryGetProperty("doc", out var de) ? de.GetString() : null;
                        _openLegal(docKindEl);
                        break;
                    case "open.settings":
                        Post(new
                        {
                            type = "settings.open",
                            env = _api.Environment.Name,
                            host = OfficeHostContext.Host,
                            version = ProductVersion,
                        });
                        PostAuthState();
                        break;
                    case "office.status":
                        PostStatus();
                        break;
                    case "tool.applyPreview":
                        // Only a string value counts. Any other JSON kind leaves the token null,
                        // which fails the check for confirm-gated previews.
                        string confirmToken = null;
                        if (root.TryGetProperty("confirmToken", out var confirmEl) &&
                            confirmEl.ValueKind == JsonValueKind.String)
                        {
                            confirmToken = confirmEl.GetString();
                        }
                        // Runs synchronously inside the handler, so the tool executes on the
                        // thread that raised the message event and not through _runOnUi.
                        _applyPendingPreview(confirmToken);
                        break;
                    case "outline.confirm":
                        {
                            string outlineId = root.TryGetProperty("outlineId", out var olEl) && olEl.ValueKind == JsonValueKind.String
                                ? olEl.GetString()
                                : null;
                            string outlineToken = root.TryGetProperty("confirmToken", out var otEl) && otEl.ValueKind == JsonValueKind.String
                                ? otEl.GetString()
                                : null;
                            // The id is validated before any background work starts; the token may
                            // be null and is passed along as it is.
                            if (string.IsNullOrWhiteSpace(outlineId))
                            {
                                Post(new { type = "error", message = "outline.confirm requires outlineId" });
                                break;
                            }
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    await _api.ConfirmOutlineAsync(outlineId, outlineToken, _mandateId, _instanceId);
                                    Post(new { type = "outline.confirmed", outlineId, message = "Gliederung freigegeben." });
                                }
                                catch (Exception ex)
                                {
                                    SupportLog.Error("outline", "outline confirm failed", ex);
                                    Post(new { type = "error", message = "Gliederung freigeben fehlgeschlagen: " + _formatException(ex) });
                                }
                            });
                            break;
                        }
                    case "file.open":
                        {
                            string openFileId = root.TryGetProperty("fileId", out var fileIdEl) && fileIdEl.ValueKind == JsonValueKind.String
                                ? fileIdEl.GetString()
                                : null;
                            string openFileName = root.TryGetProperty("fileName", out var fileNameEl) && fileNameEl.ValueKind == JsonValueKind.String
                                ? fileNameEl.GetString()
                                : null;
                            // A missing fileName is allowed; _openWorkspaceFileAsync then derives
                            // the name from the downloaded MIME type.
                            if (string.IsNullOrWhiteSpace(openFileId))
                            {
                                Post(new { type = "error", message = "file.open requires fileId" });
                            }
                            else
                            {
                                _ = Task.Run(async () =>
                                {
                                    try
                                    {
                                        await _openWorkspaceFileAsync(openFileId, openFileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        SupportLog.Error("file", "file.open failed", ex);
                                        Post(new { type = "error", message = "Datei öffnen fehlgeschlagen: " + _formatException(ex) });
                                    }
                                });
                            }
                            break;
                        }
                    case "chat.send":
                        // A missing "prompt" throws into the outer catch, while a null value
                        // becomes "" and HandleChatAsync rejects it as empty. _beginChat runs
                        // synchronously so a second send cancels the first one at once and the new
                        // token is fixed before the task starts.
                        var prompt = root.GetProperty("prompt").GetString() ?? "";
                        var options = _readChatOptions(root);
                        var ct = _beginChat();
                        _ = Task.Run(() => HandleChatAsync(prompt, options, ct));
                        break;
                    case "chat.stop":
                        _ = Task.Run(StopChatAsync);
                        break;
                    case "chat.new":
                        // Only local state changes here. The server learns about the new chat
                        // through newChat=true on the next send.
                        _pendingNewChat = true;
                        _sessionChatSessionId = null;
                        _clearPendingPreview();
                        Post(new { type = "chat.reset", mode = "new" });
                        break;
                    case "chat.clear":
                        _ = Task.Run(ClearChatAsync);
                        break;
                    case "chat.history":
                        _ = Task.Run(ListChatsAsync);
                        break;
                    case "files.upload":
                        // Parsed synchronously, because the JsonDocument is gone once the handler
                        // returns. A missing files array throws here and reaches the outer "error"
                        // message, not files.uploadError.
                        var uploads = _readUploadPayloads(root);
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await _handleFilesUploadAsync(uploads, CancellationToken.None);
                            }
                            catch (Exception ex)
                            {
                                Post(new
                                {
                                    type = "files.uploadError",
                                    message = ex.Message,
                                });
                            }
                        });
                        break;
                    case "help.list":
                        {
                            string hlang = root.TryGetProperty("lang", out var lEl) ? lEl.GetString() : null;
                            // A missing lang is sent as null, and the server decides the language.
                            _ = Task.Run(() => ListHelpArticlesAsync(hlang));
                            break;
                        }
                    case "help.read":
                        {
                            string aid = root.TryGetProperty("articleId", out var aEl) ? aEl.GetString() : null;
                            if (string.IsNullOrWhiteSpace(aid))
                            {
                                Post(new { type = "error", message = "help.read missing articleId" });
                                break;
                            }
                            string hlang = root.TryGetProperty("lang", out var lEl2) ? lEl2.GetString() : null;
                            _ = Task.Run(() => ReadHelpArticleAsync(aid, hlang));
                            break;
                        }
                    case "chat.open":
                        var openChatId = root.TryGetProperty("chatSessionId", out var oidEl)
                            ? oidEl.GetString()
                            : null;
                        if (string.IsNullOrWhiteSpace(openChatId))
                        {
                            Post(new { type = "error", message = "chat.open missing chatSessionId" });
                            break;
                        }
                        _ = Task.Run(() => OpenChatAsync(openChatId));
                        break;
                    case "update.install":
                        _ = Task.Run(InstallDistUpdateAsync);
                        break;
                    case "providers.load":
                        _ = Task.Run(LoadProvidersAsync);
                        break;
                    case "neutralize.preview":
                        // A missing "text" throws into the outer catch; a null value is sent as an
                        // empty string.
                        var payloadText = root.GetProperty("text").GetString() ?? "";
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await NeutralizePreviewAsync(payloadText);
                            }
                            catch (Exception ex)
                            {
                                Post(new { type = "error", message = ex.Message });
                            }
                        });
                        break;
                    case "auth.refresh":
                    // Awaited inline. EnsureSessionAsync's guard makes a repeat cheap once a
                    // session exists.
                    case "ui.ready":
                        await EnsureSessionAsync();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Catches only the synchronous part of each case. Background tasks report their
                // own errors.
                Post(new { type = "error", message = ex.Message });
            }
        }

        /// <summary>
        /// Defaults apply when the pane omits a field: no provider restriction is sent as an empty
        /// list, privacy "privateOnly", priority "auto", no round limit, and no new chat.
        /// </summary>
        private sealed class ChatSendOptions
        {
            public List<string> AllowedProviders { get; set; } = new List<string>();
            public string PrivacyMode { get; set; } = "privateOnly";
            public string Priority { get; set; } = "auto";
            public int? MaxRounds { get; set; }
            public bool NewChat { get; set; }
            /// <summary>
            /// Ids of user-selected workspace files (uploaded via <c>files.upload</c>) attached to
            /// this message. Empty -> no file ids are sent.
            /// </summary>
            public List<string> FileIds { get; set; } = new List<string>();
        }

        /// <summary>
        /// Cancels and replaces any previous chat's source, so at most one chat stream owns
        /// _chatCts. The stream session id is cleared because the new stream has not announced its
        /// id yet.
        /// </summary>
        private CancellationToken _beginChat()
        {
            lock (_chatLock)
            {
                _chatCts?.Cancel();
                _chatCts?.Dispose();
                _chatCts = new CancellationTokenSource();
                _streamChatSessionId = null;
                return _chatCts.Token;
            }
        }

        /// <summary>
        /// Clears state only if the finishing chat still owns _chatCts. For example, chat A is
        /// cancelled by send B; A's finally then sees B's token differ and leaves B's source and
        /// stream id untouched.
        /// </summary>
        private void _endChat(CancellationToken ct)
        {
            lock (_chatLock)
            {
                if (_chatCts != null && _chatCts.Token == ct)
                {
                    _chatCts.Dispose();
                    _chatCts = null;
                    _streamChatSessionId = null;
                }
            }
        }

        /// <summary>
        /// Does not dispose the source or clear the id; the chat's own _endChat does that when the
        /// stream unwinds.
        /// </summary>
        private void _cancelChatLocal()
        {
            lock (_chatLock)
            {
                _chatCts?.Cancel();
            }
        }

        /// <summary>
        /// Cancels the local stream first, then asks the server to stop the session. If no id was
        /// announced yet, only the local cancel happens.
        /// </summary>
        private async Task StopChatAsync()
        {
            try
            {
                string id;
                lock (_chatLock)
                {
                    id = _streamChatSessionId;
                    _chatCts?.Cancel();
                }
                if (string.IsNullOrWhiteSpace(id))
                {
                    return;
                }
                await _api.StopChatAsync(id, _mandateId, _instanceId);
            }
            catch (Exception ex)
            {
                Post(new { type = "error", message = "Stop failed: " + ex.Message });
            }
        }

        /// <summary>
        /// The local reset always happens, even when the server delete fails. In that case the pane
        /// gets the error and then a chat.reset.
        /// </summary>
        private async Task ClearChatAsync()
        {
            var id = _sessionChatSessionId;
            _sessionChatSessionId = null;
            _pendingNewChat = true;
            if (!string.IsNullOrWhiteSpace(id))
            {
                try
                {
                    await _api.DeleteChatAsync(id, _mandateId, _instanceId);
                }
                catch (Exception ex)
                {
                    Post(new { type = "error", message = "Clear chat failed: " + ex.Message });
                }
            }

            _clearPendingPreview();
            Post(new { type = "chat.reset", mode = "clear" });
        }

        /// <summary>
        /// The help list is turned back into a plain object through its raw text and nested
        /// unchanged in the message.
        /// </summary>
        private async Task ListHelpArticlesAsync(string lang)
        {
            try
            {
                var element = await _api.ListHelpArticlesAsync(lang, _mandateId, _instanceId);
                Post(new
                {
                    type = "help.articles",
                    articles = JsonSerializer.Deserialize<object>(element.GetRawText()),
                });
            }
            catch (Exception ex)
            {
                Post(new { type = "error", message = "Help topics failed: " + ex.Message });
            }
        }

        private async Task ReadHelpArticleAsync(string articleId, string lang)
        {
            try
            {
                var element = await _api.GetHelpArticleAsync(articleId, lang, _mandateId, _instanceId);
                Post(new
                {
                    type = "help.article",
                    article = JsonSerializer.Deserialize<object>(element.GetRawText()),
                });
            }
            catch (Exception ex)
            {
                Post(new { type = "error", message = "Help article failed: " + ex.Message });
            }
        }

        private async Task ListChatsAsync()
        {
            try
            {
                // The open item is read on the UI thread, so the history can be filtered by that
                // item's key and the host name; a null key is passed when nothing is open.
                var openItem = _runOnUi(() => InProcessOffice.ReadOpenItemPayload(_hostSurface));
                var itemKey = TryItemKey(openItem);
                var host = OfficeHostContext.Host;
                var element = await _api.ListChatsAsync(_mandateId, _instanceId, itemKey, host);
                Post(new
                {
                    type = "chat.list",
                    chats = JsonSerializer.Deserialize<object>(element.GetRawText()),
                });
            }
            catch (Exception ex)
            {
                Post(new { type = "error", message = "Chat history failed: " + ex.Message });
            }
        }

        /// <summary>
        /// The session id is adopted only after the messages load, so a failed open keeps the
        /// current conversation as the one the next send continues.
        /// </summary>
        private async Task OpenChatAsync(string chatSessionId)
        {
            try
            {
                var element = await _api.GetChatMessagesAsync(chatSessionId, _mandateId, _instanceId);
                _sessionChatSessionId = chatSessionId;
                _pendingNewChat = false;
                Post(new
                {
                    type = "chat.loaded",
                    chatSessionId,
                    chat = JsonSerializer.Deserialize<object>(element.GetRawText()),
                });
            }
            catch (Exception ex)
            {
                Post(new { type = "error", message = "Open chat failed: " + ex.Message });
            }
        }

        /// <summary>
        /// Ignores invalid values one by one and keeps the default for each. Blank strings, a
        /// maxRounds below 1 or not an Int32 (0 or "3" are ignored, 3 is kept), and non-string or
        /// blank array entries are all dropped.
        /// </summary>
        private ChatSendOptions _readChatOptions(JsonElement root)
        {
            var options = new ChatSendOptions();
            if (root.TryGetProperty("privacyMode", out var privEl) &&
                privEl.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(privEl.GetString()))
            {
                options.PrivacyMode = privEl.GetString();
            }

            if (root.TryGetProperty("priority", out var prioEl) &&
                prioEl.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(prioEl.GetString()))
            {
                options.Priority = prioEl.GetString();
            }

            if (root.TryGetProperty("maxRounds", out var roundsEl) &&
                roundsEl.ValueKind == JsonValueKind.Number &&
                roundsEl.TryGetInt32(out var rounds) &&
                rounds >= 1)
            {
                options.MaxRounds = rounds;
            }

            if (root.TryGetProperty("allowedProviders", out var providersEl) &&
                providersEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var provider in providersEl.EnumerateArray())
                {
                    if (provider.ValueKind == JsonValueKind.String &&
                        !string.IsNullOrWhiteSpace(provider.GetString()))
                    {
                        options.AllowedProviders.Add(provider.GetString());
                    }
                }
            }

            if (root.TryGetProperty("fileIds", out var fileIdsEl) &&
                fileIdsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var fileEl in fileIdsEl.EnumerateArray())
                {
                    if (fileEl.ValueKind == JsonValueKind.String &&
                        !string.IsNullOrWhiteSpace(fileEl.GetString()))
                    {
                        options.FileIds.Add(fileEl.GetString());
                    }
                }
            }

            if (root.TryGetProperty("newChat", out var newChatEl) &&
                newChatEl.ValueKind == JsonValueKind.True)
            {
                options.NewChat = true;
            }

            // A pending new chat from chat.new or chat.clear forces NewChat even when the pane did
            // not ask; HandleChatAsync clears the flag after use.
            if (_pendingNewChat)
            {
                options.NewChat = true;
            }

            return options;
        }

        /// <summary>
        /// A file is given either as a local path or as base64 content. Name defaults to
        /// "upload.bin", which is also the name sent to the server.
        /// </summary>
        private sealed class _UploadPayload
        {
            public string Path;
            public string ContentBase64;
            public string Name = "upload.bin";
        }

        /// <summary>
        /// Only reads the message; whether a path exists or base64 decodes is checked later, when
        /// the upload runs.
        /// </summary>
        private static List<_UploadPayload> _readUploadPayloads(JsonElement root)
        {
            if (!root.TryGetProperty("files", out var filesEl) || filesEl.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidOperationException("files.upload requires files[]");
            }

            var list = new List<_UploadPayload>();
            foreach (var fEl in filesEl.EnumerateArray())
            {
                var up = new _UploadPayload
                {
                    Name = fEl.TryGetProperty("name", out var nEl) ? (nEl.GetString() ?? "upload.bin") : "upload.bin",
                };
                // Blank or non-string path and content values stay null, so the upload falls
                // through to the next source.
                if (fEl.TryGetProperty("path", out var pEl) &&
                    pEl.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(pEl.GetString()))
                {
                    up.Path = pEl.GetString();
                }

                if (fEl.TryGetProperty("contentBase64", out var cEl) &&
                    cEl.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(cEl.GetString()))
                {
                    up.ContentBase64 = cEl.GetString();
                }

                list.Add(up);
            }

            return list;
        }

        /// <summary>
        /// Uploads one file at a time in message order. The first failure throws to
        /// files.uploadError; files already uploaded are then not reported, because files.uploaded
        /// is posted only after the whole batch succeeds.
        /// </summary>
        private async Task _handleFilesUploadAsync(List<_UploadPayload> payloads, CancellationToken ct)
        {
            if (payloads.Count == 0)
            {
                throw new InvalidOperationException("files.upload requires files[]");
            }

            var uploaded = new List<object>();
            foreach (var payload in payloads)
            {
                string fileId;
                // The path wins only if the file exists. A path that is missing on disk but comes
                // with content falls back to the bytes, and with neither source the upload throws.
                if (!string.IsNullOrWhiteSpace(payload.Path) && File.Exists(payload.Path))
                {
                    fileId = await _api.UploadFileAsync(payload.Path, payload.Name, _mandateId, _instanceId, ct);
                }
                else if (!string.IsNullOrWhiteSpace(payload.ContentBase64))
                {
                    // Invalid base64 throws FormatException, which the caller reports as
                    // files.uploadError.
                    var raw = Convert.FromBase64String(payload.ContentBase64);
                    fileId = await _api.UploadFileBytesAsync(raw, payload.Name, _mandateId, _instanceId, ct);
                }
                else
                {
                    throw new InvalidOperationException(
                        $"File '{payload.Name}' has neither a readable path nor contentBase64.");
                }

                uploaded.Add(new { fileId, name = payload.Name });
            }

            Post(new { type = "files.uploaded", files = uploaded });
        }

        /// <summary>
        /// Runs one send: billing gate, open-item scoping, new-chat handling, a chat.start notice,
        /// then the streaming request. Every "data:" line is forwarded as chat.event and may run a
        /// client tool. The end is reported as chat.done, chat.stopped or error, and _endChat
        /// always runs.
        /// </summary>
        private async Task HandleChatAsync(string prompt, ChatSendOptions options, CancellationToken ct)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(prompt))
                {
                    throw new InvalidOperationException("Prompt is empty");
                }

                // Re-read the per-tenant credit account before every send so the pane can never send
                // while the remaining credit is zero/negative.
                var preEntitlements = await _refreshEntitlementsAsync(ct);
                // If the refresh fails it returns null, and the cached entitlements from bootstrap
                // or an earlier refresh are used instead. With no usable snapshot the send goes
                // ahead.
                var billingSnapshot = preEntitlements ?? EntitlementSnapshot.TryParse(_entitlementsJson);
                if (billingSnapshot?.BillingBlocked == true)
                {
                    SupportLog.Warn("chat", "Blocked: billingBlocked confirmed by gateway");
                    _postBillingBlocked(
                        "Budget exhausted. Upgrade to continue using MelnoRia.",
                        billingSnapshot.UpgradeUrl ?? _api.Environment.UpgradeUrl);
                    return;
                }

                var openItem = _runOnUi(() => InProcessOffice.ReadOpenItemPayload(_hostSurface));
                var itemKey = TryItemKey(openItem);
                // The conversation resets only when both keys are known and differ, ignoring case.
                // For example, a send with item A followed by one with item B starts fresh; a send
                // with no open item keeps the session but stores a null key.
                if (!string.IsNullOrWhiteSpace(itemKey) &&
                    !string.IsNullOrWhiteSpace(_sessionItemKey) &&
                    !string.Equals(itemKey, _sessionItemKey, StringComparison.OrdinalIgnoreCase))
                {
                    _sessionChatSessionId = null;
                }

                _sessionItemKey = itemKey;

                // Read once, so chat.start and the request agree even if _pendingNewChat changes
                // meanwhile.
                var newChat = options.NewChat;
                if (newChat)
                {
                    _sessionChatSessionId = null;
                    _pendingNewChat = false;
                }

                Post(new
                {
                    type = "chat.start",
                    hasOpenItem = openItem != null,
                    itemSubject = TrySubject(openItem),
                    privacyMode = options.PrivacyMode,
                    priority = options.Priority,
                    allowedProviders = options.AllowedProviders,
                    chatSessionId = _sessionChatSessionId,
                    itemKey,
                });

                // A new chat sends no session id, and an empty file list is sent as null rather
                // than as an empty array.
                var response = await _api.ChatStreamAsync(
                    prompt,
                    _mandateId,
                    _instanceId,
                    openItem,
                    options.AllowedProviders,
                    options.PrivacyMode,
                    options.Priority,
                    options.MaxRounds,
                    chatSessionId: newChat ? null : _sessionChatSessionId,
                    itemKey: itemKey,
                    newChat: newChat,
                    host: OfficeHostContext.Host,
                    fileIds: options.FileIds.Count > 0 ? options.FileIds : null,
                    userLanguage: _userLanguage,
                    ct: ct);

                using (response)
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var errText = await response.Content.ReadAsStringAsync();
                        // HTTP 402 is treated as a billing block rather than a generic error. The
                        // upgrade URL comes first from the error body, then from fresh
                        // entitlements, then from the environment default.
                        if (response.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
                        {
                            EntitlementSnapshot.TryParseBillingBlockedError(errText, out var billingMessage, out var upgradeUrl);
                            SupportLog.Warn("chat", "HTTP 402 billing_blocked from gateway");
                            var blockedEntitlements = await _refreshEntitlementsAsync(ct);
                            // Without fresh entitlements, the cached copy is patched so auth.state
                            // also shows the block until the next successful refresh.
                            if (blockedEntitlements == null)
                            {
                                _markBillingBlockedLocal(upgradeUrl);
                            }

                            _postBillingBlocked(
                                billingMessage,
                                upgradeUrl ?? blockedEntitlements?.UpgradeUrl ?? _api.Environment.UpgradeUrl);
                            return;
                        }

                        // The log gets a redacted body, while the pane message carries the raw
                        // body.
                        SupportLog.Error(
                            "chat",
                            $"HTTP {(int)response.StatusCode}: {SupportLog.Redact(errText)}");
                        Post(new { type = "error", message = $"HTTP {(int)response.StatusCode}: {errText}" });
                        return;
                    }

                    // Header ids come first. Stream events can replace the value through the
                    // updater passed to _tryHandleClientToolCallAsync.
                    string chatSessionId = _readResponseSessionId(response)
                        ?? _sessionChatSessionId;
                    using var stream = await response.Content.ReadAsStreamAsync();
                    using var reader = new StreamReader(stream);
                    // Cancelling disposes the response, which ends a ReadLineAsync waiting on the
                    // network; a cancelled token alone would not wake that read. The empty catch
                    // keeps the callback from throwing into whoever calls Cancel.
                    using (ct.Register(() =>
                    {
                        try
                        {
                            response.Dispose();
                        }
                        catch
                        {
                        }
                    }))
                    {
                        while (!ct.IsCancellationRequested)
                        {
                            var line = await reader.ReadLineAsync().ConfigureAwait(false);
                            if (line == null)
                            {
                                break;
                            }

                            // Only lines with the exact "data: " prefix carry events. Blank
                            // separators, "event:" lines and "data:" without the space are
                            // skipped.
                            if (!line.StartsWith("data: ", StringComparison.Ordinal))
                            {
                                continue;
                            }

                        var payload = line.Substring("data: ".Length);
                        Post(new { type = "chat.event", payload });
                        // The tool call is awaited before the next line is read, so events are
                        // handled in order and the stream waits while a tool runs. The updater
                        // stores a new id under _chatLock, so StopChatAsync can stop the session
                        // and the next send continues it.
                        await _tryHandleClientToolCallAsync(
                            payload,
                            id => { chatSessionId = id; lock (_chatLock) { _streamChatSessionId = id; _sessionChatSessionId = id; } },
                            () => chatSessionId,
                            ct);
                        }

                        // On cancellation this throws, so a stopped stream reaches chat.stopped
                        // instead of chat.done; a normal end of stream posts chat.done.
                        ct.ThrowIfCancellationRequested();
                        Post(new { type = "chat.done" });
                    }
                }
            }
            catch (Exception ex) when (ct.IsCancellationRequested)
            {
                Post(new { type = "chat.stopped" });
            }
            catch (Exception ex)
            {
                Post(new { type = "error", message = ex.Message });
            }
            finally
            {
                // Always releases this chat's CTS, but only if no newer chat has replaced it.
                _endChat(ct);
            }
        }

        /// <summary>
        /// Prefers chatSessionId over workflowId and skips blank or non-string values. For example,
        /// {"workflowId":"w","chatSessionId":""} yields "w".
        /// </summary>
        private static string _readSseSessionId(JsonElement root)
        {
            foreach (var key in new[] { "chatSessionId", "workflowId" })
            {
                if (root.TryGetProperty(key, out var el) &&
                    el.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(el.GetString()))
                {
                    return el.GetString();
                }
            }

            return null;
        }

        /// <summary>
        /// Checks X-Chat-Session-Id before X-Workflow-Id and returns the first non-blank value,
        /// trimmed; it returns null if neither header is present.
        /// </summary>
        private static string _readResponseSessionId(HttpResponseMessage response)
        {
            foreach (var key in new[] { "X-Chat-Session-Id", "X-Workflow-Id" })
            {
                if (!response.Headers.TryGetValues(key, out var values))
                {
                    continue;
                }

                foreach (var value in values)
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value.Trim();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Every payload is parsed as JSON. Each event may announce a session id, which is
        /// forwarded even when the event is not a tool call. Only "toolCall" events whose
        /// executionHost is "client" (ignoring case) run locally.
        /// </summary>
        private async Task _tryHandleClientToolCallAsync(
            string payload,
            Action<string> chatSessionIdUpdater,
            Func<string> getChatSessionId,
            CancellationToken ct)
        {
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var typeEl))
            {
                return;
            }

            var type = typeEl.GetString() ?? "";
            var sessionId = _readSseSessionId(root);
            if (!string.IsNullOrWhiteSpace(sessionId))
            {
                chatSessionIdUpdater(sessionId);
            }

            if (type != "toolCall")
            {
                return;
            }

            // A tool call may arrive at the top level or wrapped in an "item" object; the wrapped
            // form is used when present.
            var toolCall = root;
            if (root.TryGetProperty("item", out var itemEl) && itemEl.ValueKind == JsonValueKind.Object)
            {
                toolCall = itemEl;
            }

            var host = toolCall.TryGetProperty("executionHost", out var hostEl) ? hostEl.GetString() : null;
            if (!string.Equals(host, "client", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ct.ThrowIfCancellationRequested();
            await _executeAndSubmitClientTool(toolCall, getChatSessionId(), ct);
        }

        /// <summary>
        /// Runs one client tool and submits its result. The steps are: validate ids, optionally
        /// download an input file, execute on the UI thread, upload rendered artifacts, queue a
        /// preview if the tool produced one, then submit. Cancellation is rethrown at each step;
        /// other failures end up in the submitted result or an error message.
        /// </summary>
        private async Task _executeAndSubmitClientTool(JsonElement toolCall, string chatSessionId, CancellationToken ct)
        {
            var toolCallId = toolCall.TryGetProperty("toolCallId", out var idEl) ? idEl.GetString() : null;
            var toolName = toolCall.TryGetProperty("toolName", out var nameEl) ? nameEl.GetString() : null;
            if (string.IsNullOrWhiteSpace(toolCallId) || string.IsNullOrWhiteSpace(toolName))
            {
                Post(new { type = "error", message = "client toolCall missing toolCallId/toolName" });
                return;
            }

            // The result endpoint needs a session id. If no event or header has provided one, the
            // tool is skipped and an error is posted.
            if (string.IsNullOrWhiteSpace(chatSessionId))
            {
                Post(new { type = "error", message = "client toolCall missing chatSessionId (no start event)" });
                return;
            }

            // Missing or non-object args become "{}", so later parsing and _injectFlatArg always
            // see a JSON object.
            var args = toolCall.TryGetProperty("args", out var argsEl) && argsEl.ValueKind == JsonValueKind.Object
                ? argsEl
                : default;

            var argsJson = args.ValueKind == JsonValueKind.Object ? args.GetRawText() : "{}";

            Post(new
            {
                type = "tool.running",
                tool = toolName,
                toolCallId,
            });

            // Get-only attach — raw bytes come from the gateway download endpoint; no binary tool result.
            if (OfficeFileExport.TryReadDownload(argsJson, out var exportFileId, out var exportDestName))
            {
                try
                {
                    // The local path is passed to the tool as "_tempPath", replacing any argument
                    // of that name. If the download fails, a failed result is submitted and the
                    // tool never runs.
                    var localPath = await _downloadOfficeFileAsync(exportFileId, exportDestName, ct);
                    argsJson = _injectFlatArg(argsJson, "_tempPath", localPath);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception dlEx)
                {
                    SupportLog.Error("tool", $"{toolName} download failed", dlEx);
                    await _api.SubmitToolResultAsync(
                        chatSessionId,
                        toolCallId,
                        toolName,
                        success: false,
                        data: null,
                        error: $"Download failed: {dlEx.Message}",
                        mandateId: _mandateId,
                        instanceId: _instanceId,
                        ct: ct);
                    return;
                }
            }

            // Office objects are touched only on the control's thread. The args are parsed inside
            // the lambda, so the JsonDocument lives and dies on that thread.
            var result = _runOnUi(() =>
            {
                using var argsDoc = JsonDocument.Parse(argsJson);
                return OfficeToolExecutor.Execute(toolName, argsDoc.RootElement, _hostSurface);
            });

            ct.ThrowIfCancellationRequested();

            // A null Data is sent as "", and uploaded artifact lines are appended to it below.
            var resultPayload = result.Data ?? "";
            // Artifacts are uploaded only for successful runs that report paths.
            if (result.Success && result.ArtifactPaths.Count > 0)
            {
                try
                {
                    resultPayload = await _uploadToolArtifactsAsync(result.ArtifactPaths, resultPayload, ct);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception uploadEx)
                {
                    SupportLog.Error("tool", $"{toolName} artifact upload failed", uploadEx);
                    // The result object itself is marked failed, so both the submitted result and
                    // tool.done report the upload failure.
                    result.Success = false;
                    result.Error = "Rendered slides could not be uploaded: " + uploadEx.Message;
                    resultPayload = "";
                }
            }

            // A preview means the tool did not write yet. Its name and final args, including any
            // injected _tempPath, are saved so _applyPendingPreview can rerun it for real.
            if (result.IsPreview)
            {
                // The confirm token is a random 32-digit hex GUID. It reaches the pane through
                // tool.preview but is not added to the submitted result.
                var queued = _enqueuePreview(new _PendingPreview
                {
                    ToolName = toolName,
                    ArgsJson = argsJson,
                    ConfirmToken = result.RequiresPaneConfirm
                        ? Guid.NewGuid().ToString("N")
                        : null,
                    RequiresConfirm = result.RequiresPaneConfirm,
                    Diff = result.Data ?? "",
                    ConfirmReason = result.ConfirmReason,
                    ToolCallId = toolCallId,
                });
                if (result.RequiresPaneConfirm)
                {
                    // The note tells the model how many writes are waiting. For example, a second
                    // confirm-gated preview appends "queuedForPaneConfirm=true queueDepth=2".
                    resultPayload = resultPayload
                        + $"\nqueuedForPaneConfirm=true queueDepth={queued} "
                        + "— press Bestätigen once per queued write (do not re-issue the same delete in parallel; wait for the user between confirm-gated calls when possible).";
                }
                // Posts the queue head rather than the new item, so the pane keeps showing the
                // oldest waiting write.
                _postHeadPreview();
            }

            try
            {
                // A failed submit that is not a cancellation is shown to the pane but not retried,
                // and tool.done is not posted for it.
                await _api.SubmitToolResultAsync(
                    chatSessionId,
                    toolCallId,
                    toolName,
                    result.Success,
                    resultPayload,
                    result.Error,
                    _mandateId,
                    _instanceId,
                    ct);
                Post(new
                {
                    type = "tool.done",
                    tool = toolName,
                    toolCallId,
                    success = result.Success,
                    error = result.Error,
                });
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception resultEx)
            {
                Post(new { type = "error", message = "tool-result failed: " + resultEx.Message });
            }
        }

        // Upload the rendered slide PNGs for a tool execution and return the final tool-result
        // string with `fileId=… name=…` lines appended. The PNGs are removed from the local temp
        // location afterwards, also when an upload fails; the failure propagates to the caller.
        private async Task<string> _uploadToolArtifactsAsync(List<string> paths, string resultData, CancellationToken ct)
        {
            // Upload runs in path order, so each result line matches its file. If any upload
            // fails, the exception propagates after cleanup and no lines are returned.
            var lines = new List<string>();
            try
            {
                foreach (var path in paths)
                {
                    var name = Path.GetFileName(path);
                    var fileId = await _api.UploadFileAsync(path, name, _mandateId, _instanceId, ct);
                    lines.Add($"fileId={fileId} name={name}");
                }
            }
            finally
            {
                // Runs even when an upload throws, so rendered files never stay behind in temp.
                _deleteToolArtifacts(paths);
            }

            // For example, Data "ok" with a.png and b.png becomes "ok\nfileId=<id>
            // name=a.png\nfileId=<id> name=b.png".
            return resultData + "\n" + string.Join("\n", lines);
        }

        // Best-effort removal of the staged slide PNGs + now-empty work folders.
        private static void _deleteToolArtifacts(List<string> paths)
        {
            // Directories are collected without regard to case, so two files in one folder produce
            // one delete attempt.
            var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in paths)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                    var dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        dirs.Add(dir);
                    }
                }
                catch (Exception ex)
                {
                    // A file that cannot be deleted is only logged. Its folder is still tried
                    // below, and the delete is skipped there because the folder is not empty.
                    SupportLog.Warn("tool", $"Temp artifact not deleted: {path} ({ex.Message})");
                }
            }

            foreach (var dir in dirs)
            {
                try
                {
                    // Only empty folders are removed, so a folder holding anything else is left
                    // alone.
                    if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0)
                    {
                        Directory.Delete(dir);
                    }
                }
                catch (Exception ex)
                {
                    SupportLog.Warn("tool", $"Temp folder not deleted: {dir} ({ex.Message})");
                }
            }
        }

        /// <summary>
        /// Rewrites a flat JSON object with key set to value, dropping any property whose name
        /// matches ignoring case. The key is always written last. For example,
        /// {"a":1,"_TEMPPATH":"x"} with "_tempPath"="p" gives {"a":1,"_tempPath":"p"}. The input
        /// must be an object.
        /// </summary>
        private static string _injectFlatArg(string argsJson, string key, string value)
        {
            using var doc = JsonDocument.Parse(argsJson);
            using var ms = new MemoryStream();
            using (var writer = new Utf8JsonWriter(ms))
            {
                writer.WriteStartObject();
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    if (!string.Equals(prop.Name, key, StringComparison.OrdinalIgnoreCase))
                    {
                        prop.WriteTo(writer);
                    }
                }

                writer.WriteString(key, value);
                writer.WriteEndObject();
            }

            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// Download a gateway-built workspace file and write it to a fresh temp folder under
        /// its destination filename. Office tools then read this path; the gateway never sees
        /// binary tool results.
        /// </summary>
        private async Task<string> _downloadOfficeFileAsync(string fileId, string destName, CancellationToken ct)
        {
            // The content type is discarded here; only the bytes and the destination name matter.
            var (raw, _) = await _api.DownloadFileAsync(fileId, _mandateId, _instanceId, ct);
            if (raw == null || raw.Length == 0)
            {
                throw new InvalidOperationException($"Downloaded file {fileId} is empty.");
            }

            // A fresh GUID-named folder per download keeps tool inputs with the same file name
            // from overwriting each other.
            var workDir = Path.Combine(Path.GetTempPath(), "garvario-office-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workDir);
            var tempPath = Path.Combine(workDir, OfficeFileExport.DestinationName(destName, fileId));
            File.WriteAllBytes(tempPath, raw);
            SupportLog.Info("tool", $"download fileId={fileId} bytes={raw.Length} -> {tempPath}");
            return tempPath;
        }

        private async Task _openWorkspaceFileAsync(string fileId, string fileName)
        {
            // This call runs without a cancellation token; it lasts until the download ends or
            // fails.
            var (raw, mime) = await _api.DownloadFileAsync(fileId, _mandateId, _instanceId);
            if (raw == null || raw.Length == 0)
            {
                throw new InvalidOperationException($"Downloaded file {fileId} is empty.");
            }

            // When the pane gives no file name, the MIME type is passed to the naming helper in
            // its place.
            var baseName = OfficeFileExport.DestinationName(!string.IsNullOrWhiteSpace(fileName) ? fileName : mime, fileId);
            if (string.IsNullOrWhiteSpace(baseName))
            {
                throw new InvalidOperationException("file.open has no usable fileName.");
            }

            // Opened files go under their own temp root in a GUID subfolder, apart from tool
            // downloads, and are not deleted afterwards.
            var workDir = Path.Combine(Path.GetTempPath(), "melnoria-open", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workDir);
            var tempPath = Path.Combine(workDir, baseName);
            File.WriteAllBytes(tempPath, raw);
            SupportLog.Info("file", $"file.open downloaded fileId={fileId} bytes={raw.Length} -> {tempPath}");

            // Opening through the host's COM objects must happen on the control's thread. The null
            // return only satisfies _runOnUi's generic signature.
            _runOnUi(() =>
            {
                _openLocalFileInHost(tempPath);
                return (object)null;
            });

            Post(new
            {
                type = "file.opened",
                fileId,
                fileName = baseName,
            });
        }

        /// <summary>
        /// Opens the file in the running host app when the host matches the file type. Otherwise
        /// the shell opens it with its default program, so an Outlook host or a mismatched
        /// extension always goes to the shell.
        /// </summary>
        private static void _openLocalFileInHost(string path)
        {
            var host = OfficeHostContext.Host;
            dynamic app = OfficeHostContext.Application;
            var ext = Path.GetExtension(path).ToLowerInvariant();

            if (app != null && host == "word" && (ext == ".docx" || ext == ".doc" || ext == ".rtf"))
            {
                app.Documents.Open(path);
                return;
            }

            if (app != null && host == "powerpoint" && (ext == ".pptx" || ext == ".ppt"))
            {
                // Passes ReadOnly=false, Untitled=false and WithWindow=true in PowerPoint's Office
                // numeric boolean form, where 0 means false and -1 means true.
                app.Presentations.Open(path, 0, 0, -1);
                return;
            }

            if (app != null && host == "excel" && (ext == ".xlsx" || ext == ".xls" || ext == ".csv"))
            {
                app.Workbooks.Open(path);
                return;
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true,
            });
        }

        /// <summary>
        /// Only the queue head can be applied. A confirm-gated head needs the exact token issued
        /// with its preview, compared ordinally; a head without that gate accepts any token,
        /// including null.
        /// </summary>
        private void _applyPendingPreview(string confirmToken)
        {
            _PendingPreview item;
            lock (_previewLock)
            {
                if (_previewQueue.Count == 0)
                {
                    Post(new { type = "error", message = "No pending preview to apply." });
                    return;
                }
                item = _previewQueue[0];
                if (item.RequiresConfirm &&
                    !string.Equals(item.ConfirmToken, confirmToken, StringComparison.Ordinal))
                {
                    Post(new
                    {
                        type = "error",
                        message = "Pane confirmation required — use the Bestätigen button in the pane (model flags cannot unlock this write).",
                    });
                    return;
                }

                // The item is removed before it runs, so an execution that fails is reported once
                // and does not block the queue.
                _previewQueue.RemoveAt(0);
            }

            using var args = JsonDocument.Parse(item.ArgsJson);
            // ignorePreview makes the tool write this time. The outcome goes only to the pane as
            // tool.applied and is not submitted to the server.
            var result = OfficeToolExecutor.Execute(item.ToolName, args.RootElement, _hostSurface, ignorePreview: true);
            int remaining;
            // Counted after removal, so remainingPreviews excludes the item just applied.
            lock (_previewLock)
            {
                remaining = _previewQueue.Count;
            }

            Post(new
            {
                type = "tool.applied",
                tool = item.ToolName,
                success = result.Success,
                data = result.Data,
                error = result.Error,
                remainingPreviews = remaining,
            });

            // The next head is shown at once; an empty queue tells the pane to clear its preview.
            if (remaining > 0)
            {
                _postHeadPreview();
            }
            else
            {
                Post(new { type = "tool.preview.cleared" });
            }
        }

        /// <summary>
        /// Returns the queue depth after adding. For example, queue [A(confirm), B] plus C (no
        /// confirm) drops B and becomes [A, C], returning 2; adding D(confirm) then gives [A, C, D]
        /// and 3.
        /// </summary>
        private int _enqueuePreview(_PendingPreview item)
        {
            lock (_previewLock)
            {
                // Replace non-destructive duplicates; keep multi-step destructive work queue.
                if (!item.RequiresConfirm)
                {
                    _previewQueue.RemoveAll(p => !p.RequiresConfirm);
                }
                _previewQueue.Add(item);
                return _previewQueue.Count;
            }
        }

        /// <summary>
        /// The head and the depth are read under one lock so they match; the post happens outside
        /// it. queueIndex is always 1 because only the head is shown.
        /// </summary>
        private void _postHeadPreview()
        {
            _PendingPreview head;
            int depth;
            lock (_previewLock)
            {
                if (_previewQueue.Count == 0)
                {
                    return;
                }

                head = _previewQueue[0];
                depth = _previewQueue.Count;
            }

            Post(new
            {
                type = "tool.preview",
                tool = head.ToolName,
                toolCallId = head.ToolCallId,
                diff = head.Diff,
                requiresConfirm = head.RequiresConfirm,
                confirmReason = head.ConfirmReason,
                confirmToken = head.ConfirmToken,
                queueDepth = depth,
                queueIndex = 1,
            });
        }

        /// <summary>
        /// Posts a clear only if something was queued, so repeated resets do not spam the pane.
        /// </summary>
        private void _clearPendingPreview()
        {
            bool hadItems;
            lock (_previewLock)
            {
                hadItems = _previewQueue.Count > 0;
                _previewQueue.Clear();
            }

            if (hadItems)
            {
                Post(new { type = "tool.preview.cleared" });
            }
        }

        // ---------------------------------------------------------------
        // Auth / bootstrap
        // ---------------------------------------------------------------

        private async Task EnsureSessionAsync()
        {
            // Once a load has begun and the state is anything but "signedOut", this only reposts
            // state. That makes repeated ui.ready and auth.refresh messages cheap.
            if (_sessionLoadStarted && _authState != "signedOut")
            {
                PostAuthState();
                PostStatus();
                return;
            }

            _sessionLoadStarted = true;
            // Stored tokens are reused only if they were saved for the current environment,
            // compared ignoring case; tokens from another environment lead to the signed-out
            // state.
            var stored = _tokenStore.Load();
            if (stored != null &&
                string.Equals(stored.Environment, _api.Environment.Name, StringComparison.OrdinalIgnoreCase))
            {
                _authState = "signingIn";
                PostAuthState();
                try
                {
                    await CompleteAuthAfterTokensAsync();
                    return;
                }
                catch (Exception ex)
                {
                    SupportLog.Error("auth", "Session restore failed", ex);
                    Post(new { type = "error", message = $"Session restore failed: {ex.Message}" });
                    // A restore that reached the picker keeps that state, so the pane can still
                    // show the instance list alongside the error.
                    if (_authState != "selectingInstance")
                    {
                        _setSignedOut();
                    }
                }
            }
            else
            {
                _setSignedOut();
            }

            PostAuthState();
            PostStatus();
        }

        /// <summary>
        /// Browser sign-in with a local loopback redirect and a PKCE code challenge and verifier.
        /// Timeouts and failures propagate to the auth.login handler, which signs out and reports
        /// them.
        /// </summary>
        private async Task LoginAsync()
        {
            _authState = "signingIn";
            _userLabel = null;
            _pendingInstancesJson = null;
            _sessionLoadStarted = true;
            PostAuthState();
            // 5 min for the browser sign-in in the system browser.
            Post(new { type = "system", message = $"Opening GARVARIO login for {_api.Environment.Name} ({_api.Environment.WebBaseUrl}). Sign in in the browser, then return to this panel…" });
            // The listener starts before the login URL is built, because the URL needs its
            // redirect URI and code challenge.
            using var loopback = new LoopbackAuthServer();
            loopback.Start();
            var url = _api.BuildLoginUrl(loopback.RedirectUri, loopback.CodeChallenge);
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(5));
            // The wait begins before the browser opens, so a fast redirect is not missed.
            var waitTask = loopback.WaitForCodeAsync(cts.Token);
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

            var code = await waitTask;
            // The same five-minute token covers the code exchange; the verifier must be the one
            // that matches the challenge in the URL.
            await _api.ExchangeAsync(code, loopback.CodeVerifier, cts.Token);
            await CompleteAuthAfterTokensAsync();
        }

        private async Task CompleteAuthAfterTokensAsync()
        {
            var tokens = _tokenStore.Load()
                         ?? throw new InvalidOperationException("Not logged in — no token store");
            // Either saved id is enough to try the saved selection; if that bootstrap fails, the
            // choice is cleared and the user is asked again.
            if (!string.IsNullOrWhiteSpace(tokens.InstanceId) || !string.IsNullOrWhiteSpace(tokens.MandateId))
            {
                try
                {
                    await BootstrapAsync(tokens.MandateId, tokens.InstanceId);
                    return;
                }
                catch (Exception ex)
                {
                    SupportLog.Warn("auth", $"Saved Assist selection failed — asking again: {ex.Message}");
                    // Clearing the saved selection keeps the next restore from retrying a tenant
                    // that just failed.
                    _api.SaveTenantSelection(null, null);
                }
            }

            var list = await _api.ListInstancesAsync();
            var choices = _flattenAssistChoices(list);
            // With no choices the tokens are useless, so they are cleared as well as the session.
            if (choices.Count == 0)
            {
                _setSignedOut();
                _tokenStore.Clear();
                PostAuthState();
                Post(new
                {
                    type = "error",
                    message = "Kein MelnoRia für diesen Benutzer. Im GARVARIO Store für ein Mandat aktivieren, dann erneut anmelden.",
                });
                return;
            }

            // A single choice is bootstrapped at once without a picker. A mandate without an
            // instance passes a null instance id.
            if (choices.Count == 1)
            {
                var only = choices[0];
                await BootstrapAsync(only.MandateId, only.InstanceId);
                return;
            }

            // Two or more choices open the picker. The raw list is kept so PostAuthState can
            // resend it until a choice is made.
            _authState = "selectingInstance";
            _pendingInstancesJson = list.GetRawText();
            _userLabel = null;
            await LoadI18nAsync();
            PostAuthState();
            Post(new
            {
                type = "auth.selectInstance",
                instances = JsonSerializer.Deserialize<object>(list.GetRawText()),
                env = _api.Environment.Name,
                version = ProductVersion,
            });
            PostStatus();
        }

        private async Task SwitchTenantAsync()
        {
            // The picker is not opened at all when the decision helper rejects the current state,
            // and no message is posted.
            if (!TenantSwitchDecision.MayOpenPicker(_authState))
            {
                return;
            }

            var list = await _api.ListInstancesAsync();
            var instanceIds = new List<string>();
            foreach (var c in _flattenAssistChoices(list))
            {
                instanceIds.Add(c.InstanceId);
            }

            // With no other instance to switch to, the current session stays and only a notice is
            // posted.
            if (!TenantSwitchDecision.HasAlternative(instanceIds, _instanceId))
            {
                Post(new
                {
                    type = "system",
                    message = "Kein weiteres Mandat für den Assist verfügbar. Im GARVARIO Store für das gewünschte Mandat aktivieren.",
                });
                return;
            }

            // The running chat is stopped on the server before the picker opens, because a switch
            // resets tenant-scoped chat state.
            await StopChatAsync();
            _pendingInstancesJson = list.GetRawText();
            _authState = "selectingInstance";
            SupportLog.Info("auth", $"Tenant switch requested from instance={_instanceId}");

            await LoadI18nAsync();
            PostAuthState();
            Post(new
            {
                type = "auth.selectInstance",
                instances = JsonSerializer.Deserialize<object>(list.GetRawText()),
                env = _api.Environment.Name,
                version = ProductVersion,
            });
        }

        private void _cancelTenantSelection()
        {
            // When the helper says cancelling cannot keep a session, for example when no instance
            // was ever selected, it falls back to a full logout.
            if (!TenantSwitchDecision.CancelKeepsSession(_authState, _instanceId))
            {
                Logout();
                return;
            }

            _pendingInstancesJson = null;
            _authState = "signedIn";
            PostAuthState();
            PostStatus();
        }

        /// <summary>
        /// Clears everything tied to the old tenant: the running chat, conversation ids, the item
        /// key and queued previews. It then tells the pane to reset its chat view.
        /// </summary>
        private void _resetTenantScopedState()
        {
            _cancelChatLocal();
            _sessionChatSessionId = null;
            _sessionItemKey = null;
            _streamChatSessionId = null;
            _pendingNewChat = false;
            _clearPendingPreview();
            Post(new { type = "chat.reset", mode = "tenantChanged" });
        }

        /// <summary>
        /// Flattens the instance list into picker choices, instances first and then mandates
        /// without an instance. Labels combine the instance and mandate labels: instanceLabel "X"
        /// with mandateLabel "Y" gives "X · Y"; without a mandate label only the instance label or
        /// the built-in default is used.
        /// </summary>
        private static List<(string MandateId, string InstanceId, string Label)> _flattenAssistChoices(JsonElement list)
        {
            var choices = new List<(string MandateId, string InstanceId, string Label)>();
            if (list.TryGetProperty("instances", out var instances) && instances.ValueKind == JsonValueKind.Array)
            {
                foreach (var inst in instances.EnumerateArray())
                {
                    // mandateId and instanceId are required on each entry; a missing property
                    // throws and fails the whole listing.
                    var mandateId = inst.GetProperty("mandateId").GetString();
                    var instanceId = inst.GetProperty("instanceId").GetString();
                    var mandateLabel = inst.TryGetProperty("mandateLabel", out var ml) ? ml.GetString() : null;
                    var instanceLabel = inst.TryGetProperty("instanceLabel", out var il) ? il.GetString() : null;
                    var label = !string.IsNullOrWhiteSpace(mandateLabel)
                        ? $"{instanceLabel ?? "MelnoRia"} · {mandateLabel}"
                        : (instanceLabel ?? "MelnoRia");
                    choices.Add((mandateId, instanceId, label));
                }
            }

            if (list.TryGetProperty("mandatesWithoutInstance", out var pending) && pending.ValueKind == JsonValueKind.Array)
            {
                foreach (var m in pending.EnumerateArray())
                {
                    var mandateId = m.GetProperty("mandateId").GetString();
                    var mandateLabel = m.TryGetProperty("mandateLabel", out var ml) ? ml.GetString() : mandateId;
                    // Entries without an instance carry a null instance id and a "Neu · " label
                    // prefix; the mandate id stands in when there is no label.
                    choices.Add((mandateId, null, "Neu · " + mandateLabel));
                }
            }

            return choices;
        }

        /// <summary>
        /// Commits a tenant: resolve ids, reset chat state if the instance changed, persist the
        /// selection, adopt the user and language, cache entitlements, mark the state signed in,
        /// and save the environment. It then posts state and loads the catalog and providers. It
        /// throws before any state changes if the API call or the required mandate/instance ids
        /// fail.
        /// </summary>
        private async Task BootstrapAsync(string mandateId = null, string instanceId = null)
        {
            // Captured before the ids are overwritten, so the reset check compares the old
            // instance with the new one.
            var previousInstanceId = _instanceId;
            var element = await _api.BootstrapAsync(mandateId, instanceId);
            _mandateId = element.GetProperty("mandate").GetProperty("id").GetString();
            _instanceId = element.GetProperty("instance").GetProperty("id").GetString();
            if (TenantSwitchDecision.RequiresSessionReset(previousInstanceId, _instanceId))
            {
                _resetTenantScopedState();
            }
            _api.SaveTenantSelection(_mandateId, _instanceId);
            _pendingInstancesJson = null;
            var user = element.GetProperty("user");
            // Falls back from username to email to a fixed label only when those values are JSON
            // null; a missing property throws.
            _userLabel = user.GetProperty("username").GetString()
                ?? user.GetProperty("email").GetString() ?? "signed in";

            // Adopt the account's stored UI language for the pane catalog.
            if (user.TryGetProperty("language", out var langEl))
            {
                _userLanguage = _normalizeLanguage(langEl.GetString());
            }

            // Without an entitlements block the cache is cleared, so stale billing data from a
            // previous tenant is not kept.
            if (element.TryGetProperty("entitlements", out var entEl))
            {
                _entitlementsJson = entEl.GetRawText();
            }
            else
            {
                _entitlementsJson = null;
            }

            _authState = "signedIn";
            // Only a completed bootstrap saves the environment, so the next start restores the one
            // that actually worked.
            SaveEnv(_api.Environment.Name);
            var snap = EntitlementSnapshot.TryParse(_entitlementsJson);
            SupportLog.Info(
                "auth",
                $"Bootstrap ok env={_api.Environment.Name} instance={_instanceId} " +
                $"billingBlocked={snap?.BillingBlocked ?? false} plan={snap?.PlanKey ?? "-"}");
            PostAuthState();
            Post(new
            {
                type = "bootstrap",
                data = JsonSerializer.Deserialize<object>(element.GetRawText()),
                env = _api.Environment.Name,
                version = ProductVersion,
                authState = _authState,
                userLabel = _userLabel,
            });
            PostStatus();
            // Loaded after _userLanguage is set, so the catalog matches the account language.
            await LoadI18nAsync();
            // Sign-in has succeeded by now; a failed provider list must not undo it.
            try { await LoadProvidersAsync(); }
            catch (Exception ex) { SupportLog.Warn("providers", "Provider list failed: " + ex.Message); }
            // Runs another update check in the background; its own throttle decides whether
            // anything is fetched.
            _ = Task.Run(CheckDistUpdateAsync);
        }

        private static string _normalizeLanguage(string raw)
        {
            // Reduce IETF-style tags (de-CH, de_CH) to their primary subtag; empty input
            // falls back to the default language.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "de";
            }

            // For example, " de_CH " becomes "de-ch" and then "de"; "-x" has an empty primary part
            // and falls back to "de".
            var primary = raw.Trim().ToLowerInvariant().Replace('_', '-').Split('-')[0];
            return string.IsNullOrWhiteSpace(primary) ? "de" : primary;
        }

        /// <summary>
        /// Turns the catalog's entries array into a key-to-text map. It returns null when the array
        /// is missing or no usable key is found, so the caller can skip posting an empty catalog.
        /// </summary>
        private static Dictionary<string, string> _i18nCatalogKeys(JsonElement payload)
        {
            if (!payload.TryGetProperty("entries", out var entries) ||
                entries.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var dict = new Dictionary<string, string>();
            foreach (var row in entries.EnumerateArray())
            {
                if (!row.TryGetProperty("key", out var keyEl) ||
                    keyEl.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var key = keyEl.GetString();
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                var val = "";
                if (row.TryGetProperty("value", out var valEl) && valEl.ValueKind == JsonValueKind.String)
                {
                    val = valEl.GetString() ?? "";
                }

                // A later row with the same key overwrites the earlier one; a missing or
                // non-string value is stored as "".
                dict[key] = val;
            }

            return dict.Count > 0 ? dict : null;
        }

        /// <summary>
        /// Fetch the merged UI catalog for the active language from the gateway's i18n endpoint
        /// and push it to the pane. Best-effort: on any failure nothing is posted.
        /// </summary>
        private async Task LoadI18nAsync()
        {
            try
            {
                // Uses the language current at call time. A bootstrap that changes it afterwards
                // triggers its own reload.
                var payload = await _api.GetI18nSetAsync(_userLanguage);
                var dict = _i18nCatalogKeys(payload);
                if (dict == null)
                {
                    SupportLog.Warn("i18n", "catalog for " + _userLanguage + " had no entries");
                    return;
                }

                Post(new
                {
                    type = "i18n.catalog",
                    lang = _userLanguage,
                    data = new { dict },
                });
            }
            catch (Exception ex)
            {
                SupportLog.Warn("i18n", "catalog load failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the full auth snapshot on every call, so the pane never has to merge partial
        /// updates.
        /// </summary>
        private void PostAuthState()
        {
            object entitlements = null;
            if (!string.IsNullOrWhiteSpace(_entitlementsJson))
            {
                entitlements = JsonSerializer.Deserialize<object>(_entitlementsJson);
            }

            object instances = null;
            // The instance list goes out only while the picker is open; in every other state it is
            // null.
            if (_authState == "selectingInstance" && !string.IsNullOrWhiteSpace(_pendingInstancesJson))
            {
                instances = JsonSerializer.Deserialize<object>(_pendingInstancesJson);
            }

            Post(new
            {
                type = "auth.state",
                state = _authState,
                loggedIn = _authState == "signedIn",
                user = _userLabel,
                env = _api.Environment.Name,
                version = ProductVersion,
                host = OfficeHostContext.Host,
                entitlements,
                upgradeUrl = _resolveUpgradeUrl(),
                platformUrl = _api.Environment.WebBaseUrl,
                instances,
                hasSession = !string.IsNullOrWhiteSpace(_instanceId),
                instanceId = _instanceId,
            });
        }

        private void _openBilling()
        {
            // Throws without a mandate. Called from the handler, so the outer catch shows the
            // message to the pane.
            if (string.IsNullOrWhiteSpace(_mandateId))
            {
                throw new InvalidOperationException("mandateId is required to open billing for the Assist mandate.");
            }

            var url = _api.Environment.SubscriptionPageUrl(_mandateId);
            SupportLog.Info("billing", $"Open billing URL for mandate {_mandateId}");
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        private void _openLegal(string doc)
        {
            // Accepts only "terms" or "privacy", ignoring case and surrounding whitespace;
            // anything else throws.
            string kind = (doc ?? "").Trim().ToLowerInvariant();
            string page;
            switch (kind)
            {
                case "terms":
                    page = "/ralvalix-terms.html";
                    break;
                case "privacy":
                    page = "/ralvalix-privacy.html";
                    break;
                default:
                    throw new InvalidOperationException("open.legal doc must be privacy or terms");
            }

            // A trailing slash is trimmed so joining with the page path gives exactly one slash.
            var baseUrl = (_api.Environment.WebBaseUrl ?? "").TrimEnd('/');
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                throw new InvalidOperationException(
                    $"Environment '{_api.Environment.Name}' has no WebBaseUrl.");
            }

            var url = baseUrl + page;
            SupportLog.Info("auth", $"Open legal URL {page}");
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>
        /// Built from the current mandate id, which is null when no tenant is selected.
        /// </summary>
        private string _resolveUpgradeUrl()
        {
            return _api.Environment.SubscriptionPageUrl(_mandateId);
        }

        /// <summary>
        /// Rewrites the cached entitlements with billingBlocked=true and the given upgrade URL,
        /// keeping every other property. If the cached text is not valid JSON it is replaced by an
        /// object with just those two fields.
        /// </summary>
        private void _markBillingBlockedLocal(string upgradeUrl)
        {
            try
            {
                using var doc = string.IsNullOrWhiteSpace(_entitlementsJson)
                    ? JsonDocument.Parse("{}")
                    : JsonDocument.Parse(_entitlementsJson);
                using var ms = new MemoryStream();
                using (var writer = new Utf8JsonWriter(ms))
                {
                    writer.WriteStartObject();
                    foreach (var prop in doc.RootElement.EnumerateObject())
                    {
                        if (!prop.NameEquals("billingBlocked") && !prop.NameEquals("upgradeUrl"))
                        {
                            prop.WriteTo(writer);
                        }
                    }

                    writer.WriteBoolean("billingBlocked", true);
                    writer.WriteString("upgradeUrl", upgradeUrl ?? _api.Environment.UpgradeUrl);
                    writer.WriteEndObject();
                }

                _entitlementsJson = Encoding.UTF8.GetString(ms.ToArray());
            }
            catch (JsonException)
            {
                _entitlementsJson = JsonSerializer.Serialize(new
                {
                    billingBlocked = true,
                    upgradeUrl = upgradeUrl ?? _api.Environment.UpgradeUrl,
                });
            }

            PostAuthState();
        }

        /// <summary>
        /// On success it replaces the cache, reposts auth state and returns the parsed snapshot. On
        /// any failure it only logs and returns null, leaving the cache as it was.
        /// </summary>
        private async Task<EntitlementSnapshot> _refreshEntitlementsAsync(CancellationToken ct)
        {
            try
            {
                var freshEl = await _api.EntitlementsAsync(_mandateId, _instanceId, ct);
                _entitlementsJson = freshEl.GetRawText();
                PostAuthState();
                return EntitlementSnapshot.TryParse(_entitlementsJson);
            }
            catch (Exception ex)
            {
                SupportLog.Warn("billing", "Entitlements refresh failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Carries the current cached entitlements so the pane can show the block and plan state
        /// together.
        /// </summary>
        private void _postBillingBlocked(string message, string upgradeUrl)
        {
            Post(new
            {
                type = "billing.blocked",
                message,
                upgradeUrl,
                entitlements = string.IsNullOrWhiteSpace(_entitlementsJson)
                    ? null
                    : JsonSerializer.Deserialize<object>(_entitlementsJson),
            });
        }

        /// <summary>
        /// Clears all session and tenant fields and resets the language. It leaves the token store
        /// and _sessionLoadStarted to the caller.
        /// </summary>
        private void _setSignedOut()
        {
            _authState = "signedOut";
            _userLanguage = "de";
            _userLabel = null;
            _entitlementsJson = null;
            _pendingInstancesJson = null;
            _mandateId = null;
            _instanceId = null;
            _sessionChatSessionId = null;
            _sessionItemKey = null;
            _streamChatSessionId = null;
            _pendingNewChat = false;
        }

        /// <summary>
        /// Same folder as EnvFilePath, but this one does not create it.
        /// </summary>
        private static string _configDir()
        {
            return Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "RalvaLix",
                "MelnoRia");
        }

        /// <summary>
        /// Checks at most as often as the checker allows, based on the saved last-check time. All
        /// failures are only logged.
        /// </summary>
        private async Task CheckDistUpdateAsync()
        {
            try
            {
                var configDir = _configDir();
                var lastCheck = DistUpdateChecker.LoadLastCheckUtc(configDir);
                var now = DateTimeOffset.UtcNow;
                if (lastCheck.HasValue && !DistUpdateChecker.ShouldCheck(lastCheck.Value, now))
                {
                    return;
                }

                using var http = new System.Net.Http.HttpClient();
                var readme = await http.GetStringAsync(
                    DistUpdateChecker.DistReadmeUrl);
                // The time is saved once the README has been fetched and before parsing. A failed
                // download is therefore retried next time, while a README that cannot be parsed
                // still counts as a check.
                DistUpdateChecker.SaveLastCheckUtc(configDir, now);

                string latest;
                if (!DistUpdateChecker.TryParseCurrentRelease(readme, out latest))
                {
                    throw new InvalidOperationException("Dist README has no Aktuelles Release line");
                }

                // The notice goes out only when the checker rates the release newer than the
                // running version.
                if (!DistUpdateChecker.ShouldOffer(ProductVersion, latest))
                {
                    return;
                }

                Post(new { type = "update.available", current = ProductVersion, latest });
            }
            catch (Exception ex)
            {
                SupportLog.Warn("update", ex.Message);
            }
        }

        private async Task InstallDistUpdateAsync()
        {
            // Refuses while a chat is running, because _chatCts is non-null for the whole stream.
            lock (_chatLock)
            {
                if (_chatCts != null)
                {
                    Post(new { type = "error", message = "Update nicht während eines laufenden Chats." });
                    return;
                }
            }

            // The confirmation dialog is shown on the control's thread and blocks this task until
            // the user answers.
            var ok = _runOnUi(() => MessageBox.Show(
                    "Zum Update müssen Word, Outlook, Excel und PowerPoint geschlossen werden. Jetzt aktualisieren?",
                    "MelnoRia",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information) == DialogResult.Yes);
            if (!ok)
            {
                return;
            }

            try
            {
                // Uses a fixed file name in temp, so each run overwrites the previous installer.
                // The body is streamed to disk instead of buffered in memory.
                var dest = Path.Combine(Path.GetTempPath(), "MelnoRia-Setup.exe");
                using (var http = new System.Net.Http.HttpClient())
                using (var response = await http.GetAsync(
                           DistUpdateChecker.DistSetupUrl,
                           System.Net.Http.HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = File.Create(dest))
                    {
                        await input.CopyToAsync(output);
                    }
                }

                // Only starts the installer. Closing the Office apps is left to the user, as the
                // dialog asks.
                Process.Start(new ProcessStartInfo { FileName = dest, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Post(new { type = "error", message = "Update fehlgeschlagen: " + ex.Message });
            }
        }

        /// <summary>
        /// Prefers the informational version and drops any "+build" suffix. Without it, the
        /// assembly version is shortened to three parts, and "0.0.0" is the last fallback.
        /// </summary>
        private static string _readProductVersion()
        {
            var asm = typeof(PaneBridge).Assembly;
            var attr = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            var raw = attr?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(raw))
            {
                int plus = raw.IndexOf('+');
                return plus >= 0 ? raw.Substring(0, plus) : raw;
            }

            return asm.GetName().Version?.ToString(3) ?? "0.0.0";
        }

        /// <summary>
        /// Unlike most loaders this one lets exceptions propagate; BootstrapAsync wraps its call,
        /// while the providers.load task does not.
        /// </summary>
        private async Task LoadProvidersAsync()
        {
            var providers = await _api.GetProvidersAsync(_mandateId, _instanceId);
            Post(new { type = "providers", data = JsonSerializer.Deserialize<object>(providers.GetRawText()) });
        }

        private async Task NeutralizePreviewAsync(string text)
        {
            var result = await _api.NeutralizePreviewAsync(text, _mandateId, _instanceId);
            Post(new
            {
                type = "neutralize.preview.result",
                data = JsonSerializer.Deserialize<object>(result.GetRawText()),
            });
        }

        /// <summary>
        /// Clears the saved tokens as well as the in-memory state, so a later ui.ready cannot
        /// restore the session.
        /// </summary>
        private void Logout()
        {
            _tokenStore.Clear();
            _setSignedOut();
            _sessionLoadStarted = true;
            PostAuthState();
            Post(new { type = "logout" });
        }

        /// <summary>
        /// Switching environment drops tokens and the session, because tokens belong to one
        /// environment. The new name is saved and the pane receives logout and then host.info for
        /// the new environment.
        /// </summary>
        private void SetEnvironment(string envName)
        {
            var new_env = EnvironmentConfig.Resolve(envName);
            _api.SwitchEnvironment(new_env);
            _tokenStore.Clear();
            _setSignedOut();
            // false lets the next EnsureSessionAsync run a full load for the new environment.
            _sessionLoadStarted = false;
            SaveEnv(new_env.Name);
            PostAuthState();
            Post(new { type = "logout" });
            Post(new { type = "host.info", host = OfficeHostContext.Host, env = new_env.Name, version = ProductVersion });
        }

        /// <summary>
        /// Reads availability through the host surface, which may still be null, and adds the auth
        /// fields so the pane can update both from one message.
        /// </summary>
        private void PostStatus()
        {
            var status = InProcessOffice.Status(_hostSurface);
            Post(new
            {
                type = "office.status",
                wordAvailable = status.WordAvailable,
                outlookAvailable = status.OutlookAvailable,
                excelAvailable = status.ExcelAvailable,
                powerPointAvailable = status.PowerPointAvailable,
                hostInfo = status.HostInfo,
                env = _api.Environment.Name,
                version = ProductVersion,
                authState = _authState,
                loggedIn = _authState == "signedIn",
            });
        }

        /// <summary>
        /// Runs the function on the control's thread and blocks the calling thread until it
        /// finishes. Exceptions from the function reach the caller.
        /// </summary>
        private T _runOnUi<T>(Func<T> action)
        {
            if (_webView.InvokeRequired)
            {
                return (T)_webView.Invoke(action);
            }
            return action();
        }

        private void Post(object message)
        {
            // Messages must reach the WebView2 on the thread that owns the control.
            if (_webView.InvokeRequired)
            {
                try
                {
                    // BeginInvoke queues the post without waiting, so background tasks never block
                    // on the control's thread just to send a message.
                    _webView.BeginInvoke(new Action(() => _postOnUi(message)));
                }
                catch (ObjectDisposedException)
                {
                    // Pane already torn down — drop the message.
                }
                return;
            }

            _postOnUi(message);
        }

        /// <summary>
        /// Serializes with System.Text.Json defaults, so property names appear in the message
        /// exactly as written in each anonymous object.
        /// </summary>
        private void _postOnUi(object message)
        {
            // Drop the message while the CoreWebView2 is not available.
            if (_webView.CoreWebView2 == null)
            {
                return;
            }

            _webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message));
        }

        /// <summary>
        /// Joins the non-empty messages along the inner-exception chain with " → ", skipping a
        /// message equal to the one just before it. For example, outer "A", inner "A", inner "B"
        /// gives "A → B"; if every message is empty the exception type name is returned.
        /// </summary>
        private static string _formatException(Exception ex)
        {
            var parts = new List<string>();
            for (var cur = ex; cur != null; cur = cur.InnerException)
            {
                var msg = (cur.Message ?? "").Trim();
                if (msg.Length == 0)
                {
                    continue;
                }

                if (parts.Count > 0 && string.Equals(parts[parts.Count - 1], msg, StringComparison.Ordinal))
                {
                    continue;
                }

                parts.Add(msg);
            }

            return parts.Count > 0 ? string.Join(" → ", parts) : ex.GetType().Name;
        }

        /// <summary>
        /// Reads "subject" dynamically because the open-item type is not known here; any failure,
        /// including a missing member, yields null.
        /// </summary>
        private static string TrySubject(object openItem)
        {
            if (openItem == null)
            {
                return null;
            }

            try
            {
                dynamic d = openItem;
                return Convert.ToString(d.subject);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Serializes and re-parses the item so metadata.itemKey can be read whatever its runtime
        /// type; a blank key counts as none.
        /// </summary>
        private static string TryItemKey(object openItem)
        {
            if (openItem == null)
            {
                return null;
            }

            try
            {
                var json = JsonSerializer.Serialize(openItem);
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("metadata", out var meta) &&
                    meta.ValueKind == JsonValueKind.Object &&
                    meta.TryGetProperty("itemKey", out var keyEl) &&
                    keyEl.ValueKind == JsonValueKind.String)
                {
                    var key = keyEl.GetString();
                    return string.IsNullOrWhiteSpace(key) ? null : key;
                }
            }
            catch
            {
                // Best effort — session scoping still works without itemKey.
            }

            return null;
        }

        /// <summary>
        /// Creates the settings folder on every call, so both reading and writing can rely on it
        /// existing.
        /// </summary>
        internal static string EnvFilePath()
        {
            var dir = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "RalvaLix",
                "MelnoRia");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "env.txt");
        }

        /// <summary>
        /// An unreadable or blank file and any IO error all fall back to "dev".
        /// </summary>
        internal static string LoadSavedEnv()
        {
            try
            {
                var path = EnvFilePath();
                if (File.Exists(path))
                {
                    var value = File.ReadAllText(path).Trim();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }
            catch
            {
                // ignore
            }

            return "dev";
        }

        /// <summary>
        /// Overwrites the file with just the environment name, which LoadSavedEnv trims when
        /// reading.
        /// </summary>
        private static void SaveEnv(string env)
        {
            File.WriteAllText(EnvFilePath(), env);
        }
    }
}
