/*
 * Wraps a remote REST API for a task-pane client: it builds a login URL carrying an S256 code
 * challenge, exchanges the returned one-time code for tokens, then sends bearer-authorized JSON,
 * multipart and streaming requests. Every authorized call goes through CreateAuthorizedRequest,
 * which reloads the stored token bundle, rejects it if it belongs to another environment,
 * refreshes it when it is within a minute of expiry, and builds the URL from the current
 * environment's API root. The token store and the switchable environment are the only shared
 * state, so ExchangeAsync must succeed for the current environment before any authorized method
 * will work. Optional mandate and instance ids travel as request headers via AttachTenantHeaders,
 * and most failures surface as InvalidOperationException carrying the HTTP status and response
 * body.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using MelnoRia.Core.Auth;
using MelnoRia.Core.Config;

namespace MelnoRia.Core.Api
{
    /// <summary>
    /// Disposing an instance disposes the HttpClient only when the constructor created it; a
    /// caller-supplied client stays open and remains the caller's to dispose.
    /// </summary>
    public sealed class OfficeApiClient : IDisposable
    {
        /// <summary>
        /// Used for every call, including the unauthenticated exchange, refresh and i18n requests.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Read on every authorized request and written by ExchangeAsync, RefreshAsync and
        /// SaveTenantSelection, so changes made by one method are seen by the next call without any
        /// cached copy here.
        /// </summary>
        private readonly TokenStore _tokenStore;
        /// <summary>
        /// True only when no HttpClient was passed in; Dispose checks it so an injected client is
        /// not closed underneath its owner.
        /// </summary>
        private readonly bool _ownsHttp;
        /// <summary>
        /// Not readonly because SwitchEnvironment replaces it; BuildLoginUrl, ApiRoot and the
        /// environment check read it at call time, so a switch affects every later request.
        /// </summary>
        private EnvironmentConfig _environment;

        /// <summary>
        /// Runs once before the type is first used, so the protocol flags are set even before any
        /// instance exists.
        /// </summary>
        static OfficeApiClient()
        {
            _ensureModernTls();
        }

        public OfficeApiClient(EnvironmentConfig environment, TokenStore tokenStore, HttpClient http = null)
        {
            // The OR-assignment only adds flags, so repeating it here leaves the setting unchanged
            // unless something else cleared those flags after the static constructor ran.
            _ensureModernTls();
            _environment = environment;
            _tokenStore = tokenStore;
            // Decided before the fallback on the next line so that ownership reflects whether the
            // caller supplied the client.
            _ownsHttp = http == null;
            _http = http ?? new HttpClient();
        }

        /// <summary>
        /// Make sure .NET Framework 4.8 allows TLS 1.2 and TLS 1.3 — otherwise
        /// HTTPS calls fail with "Could not establish secure channel" on
        /// systems where ServicePointManager.SecurityProtocol is still the
        /// legacy default.
        /// </summary>
        private static void _ensureModernTls()
        {
            // ServicePointManager.SecurityProtocol is process-wide; OR-ing keeps whatever
            // protocols are already enabled and adds the two flags instead of replacing the set.
            ServicePointManager.SecurityProtocol |=
                SecurityProtocolType.Tls12
              | SecurityProtocolType.Tls13;
        }

        public EnvironmentConfig Environment => _environment;

        /// <summary>
        /// Only the environment changes; the stored token keeps its old environment name, so
        /// authorized calls throw the mismatch error in CreateAuthorizedRequest until a new login
        /// runs ExchangeAsync.
        /// </summary>
        public void SwitchEnvironment(EnvironmentConfig environment)
        {
            _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        }

        /// <summary>
        /// Builds the URL the task pane navigates to for login.
        /// officeRedirectUri is the URL the portal will send the one-time code
        /// to after successful login.
        /// </summary>
        public string BuildLoginUrl(string officeRedirectUri, string codeChallenge)
        {
            var baseUrl = (_environment.WebBaseUrl ?? "").TrimEnd('/');
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new InvalidOperationException($"Environment '{_environment.Name}' has no WebBaseUrl.");

            var query = "source=office" +
                "&officeRedirectUri=" + Uri.EscapeDataString(officeRedirectUri) +
                "&codeChallenge=" + Uri.EscapeDataString(codeChallenge) +
                "&codeChallengeMethod=S256";
            return baseUrl + "/office/welcome?" + query;
        }

        /// <summary>
        /// Exchange one-time code + verifier for an access/refresh token pair.
        /// Persists to TokenStore on success.
        /// </summary>
        public async Task<TokenBundle> ExchangeAsync(string code, string codeVerifier, System.Threading.CancellationToken ct = default)
        {
            // Sent without a bearer header because no token exists yet, which is why this call
            // bypasses CreateAuthorizedRequest.
            var body = new { code, codeVerifier };
            using (var response = await _http.PostAsJsonAsync(ApiUrl("api/office/v1/auth/exchange"), body, ct))
            {
                // The error text names the environment and API root, so a failed exchange shows
                // which server rejected the code.
                if (!response.IsSuccessStatusCode)
                {
                    var raw = await response.Content.ReadAsStringAsync();
                    throw new InvalidOperationException(
                        $"auth/exchange HTTP {(int)response.StatusCode} ({_environment.Name} {ApiRoot()}): {raw}");
                }
                // GetProperty throws KeyNotFoundException if a field is absent, while an explicit
                // JSON null for a token reaches the ?? throws below.
                var json = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken: ct);

                // ExpiresAt uses the local clock at receipt: expiresIn 3600 gives now plus one
                // hour, and with the one-minute margin in CreateAuthorizedRequest a refresh starts
                // after about 59 minutes; the new bundle carries no MandateId or InstanceId.
                var bundle = new TokenBundle
                {
                    AccessToken = json.GetProperty("accessToken").GetString()
                                    ?? throw new InvalidOperationException("exchange missing accessToken"),
                    RefreshToken = json.GetProperty("refreshToken").GetString()
                                    ?? throw new InvalidOperationException("exchange missing refreshToken"),
                    ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(json.GetProperty("expiresIn").GetInt32()),
                    Environment = _environment.Name,
                };

                // Saved before returning so the very next authorized call finds the bundle and
                // passes the environment check.
                _tokenStore.Save(bundle);
                return bundle;
            }
        }

        /// <summary>Calls GET /api/office/v1/instances.</summary>
        public async Task<JsonElement> ListInstancesAsync(System.Threading.CancellationToken ct = default)
        {
            // CreateAuthorizedRequest may perform a refresh round trip before this request is
            // sent; both request and response are disposed when the block ends.
            using (var request = await CreateAuthorizedRequest(HttpMethod.Get, "api/office/v1/instances", ct))
            using (var response = await _http.SendAsync(request, ct))
            {
                if (!response.IsSuccessStatusCode)
                {
                    var raw = await response.Content.ReadAsStringAsync();
                    throw new InvalidOperationException(
                        $"instances HTTP {(int)response.StatusCode} ({_environment.Name} {ApiRoot()}): {raw}");
                }
                // On success the whole body is parsed into a JsonElement that the caller reads
                // directly.
                return await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken: ct);
            }
        }

        /// <summary>
        /// Office bootstrap. Accepts optional mandateId/instanceId, sent as
        /// tenant headers.
        /// </summary>
        public async Task<JsonElement> BootstrapAsync(string mandateId = null, string instanceId = null, System.Threading.CancellationToken ct = default)
        {
            // Tenant ids are optional here; a null or empty id simply leaves its header off.
            using (var request = await CreateAuthorizedRequest(HttpMethod.Get, "api/office/v1/bootstrap", ct))
            {
                AttachTenantHeaders(request, mandateId, instanceId);
                using (var response = await _http.SendAsync(request, ct))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var raw = await response.Content.ReadAsStringAsync();
                        throw new InvalidOperationException(
                            $"bootstrap HTTP {(int)response.StatusCode} ({_environment.Name} {ApiRoot()}): {raw}");
                    }
                    return await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken: ct);
                }
            }
        }

        /// <summary>
        /// Same flow as BootstrapAsync against the entitlements endpoint: authorized GET, optional
        /// tenant headers, body included in the error on failure.
        /// </summary>
        public async Task<JsonElement> EntitlementsAsync(
            string mandateId = null, string instanceId = null, System.Threading.CancellationToken ct = default)
        {
            using (var request = await CreateAuthorizedRequest(HttpMethod.Get, "api/office/v1/entitlements", ct))
            {
                AttachTenantHeaders(request, mandateId, instanceId);
                using (var response = await _http.SendAsync(request, ct))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var raw = await response.Content.ReadAsStringAsync();
                        throw new InvalidOperationException(
                            $"entitlements HTTP {(int)response.StatusCode} ({_environment.Name} {ApiRoot()}): {raw}");
                    }
                    return await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken: ct);
                }
            }
        }

        /// <summary>
        /// Downloads the i18n set with the given code.
        /// </summary>
        public async Task<JsonElement> GetI18nSetAsync(string code, System.Threading.CancellationToken ct = default)
        {
            // Escaping keeps the code inside one path segment, so "a/b" is sent as "a%2Fb" rather
            // than adding a path level.
            var relativePath = $"api/i18n/sets/{Uri.EscapeDataString(code)}";
            // Built directly instead of through CreateAuthorizedRequest, so this works before
            // login and regardless of which environment the stored token belongs to.
            using (var request = new HttpRequestMessage(HttpMethod.Get, ApiUrl(relativePath)))
            {
                // Sent without auth or tenant headers.
                using (var response = await _http.SendAsync(request, ct))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var raw = await response.Content.ReadAsStringAsync();
                        throw new InvalidOperationException(
                            $"i18n/sets HTTP {(int)response.StatusCode} ({_environment.Name} {ApiRoot()}): {raw}");
                    }
                    return await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken: ct);
                }
            }
        }

        /// <summary>
        /// Persists the user's mandate + instance pick to the token store.
        /// </summary>
        public void SaveTenantSelection(string mandateId, string instanceId)
        {
            // Requires an existing login because the selection is stored inside the token bundle.
            var current = _tokenStore.Load()
                ?? throw new InvalidOperationException("Not logged in — no token store");
            // Blank or whitespace ids are stored as null, so passing "  " clears a previous
            // selection instead of saving spaces.
            current.MandateId = string.IsNullOrWhiteSpace(mandateId) ? null : mandateId;
            current.InstanceId = string.IsNullOrWhiteSpace(instanceId) ? null : instanceId;
            // Only the tenant fields change; RefreshAsync later copies them into each refreshed
            // bundle so the selection survives token renewal.
            _tokenStore.Save(current);
        }

        /// <summary>Returns provider state for the active instance.</summary>
        public async Task<JsonElement> GetProvidersAsync(string mandateId, string instanceId, System.Threading.CancellationToken ct = default)
        {
            // Unlike the other calls, a failure status here throws HttpRequestException from
            // EnsureSuccessStatusCode, without the response body in the message.
            using (var request = await CreateAuthorizedRequest(HttpMethod.Get, "api/office/v1/providers", ct))
            {
                AttachTenantHeaders(request, mandateId, instanceId);
                using (var response = await _http.SendAsync(request, ct))
                {
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken: ct);
                }
            }
        }

        /// <summary>
        /// Posts the text to /api/office/v1/neutralize/preview and returns the
        /// JSON result.
        /// </summary>
        public async Task<JsonElement> NeutralizePreviewAsync(
            string text,
            string mandateId,
            string instanceId,
            System.Threading.CancellationToken ct = default)
        {
            // Checked before any token work, so blank text never triggers a refresh or a request.
            if (string.IsNullOrWhiteSpace(text))
                throw new ArgumentException("text is required", nameof(text));

            var body = new { text };
            using (var request = await CreateAuthorizedRequest(HttpMethod.Post, "api/office/v1/neutralize/preview", ct))
            {
                AttachTenantHeaders(request, mandateId, instanceId);
                // JsonSerializer.Serialize with default options keeps property names as declared,
                // so the body is {"text":"..."}.
                request.Content = new StringContent(
                    JsonSerializer.Serialize(body),
                    System.Text.Encoding.UTF8,
                    "application/json");

                using (var response = await _http.SendAsync(request, ct))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var raw = await response.Content.ReadAsStringAsync();
                        throw new InvalidOperationException(
                            $"neutralize/preview HTTP {(int)response.StatusCode}: {raw}");
                    }
                    return await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken: ct);
                }
            }
        }

        /// <summary>
        /// Returns the raw response without checking its status; the caller must inspect the status
        /// code, read the streamed body and dispose the response.
        /// </summary>
        public async Task<HttpResponseMessage> ChatStreamAsync(
            string prompt,
            string mandateId,
            string instanceId,
            object openItem,
            System.Collections.Generic.IReadOnlyList<string> allowedProviders = null,
            string privacyMode = null,
            string priority = null,
            int? maxRounds = null,
            string chatSessionId = null,
            string itemKey = null,
            bool newChat = false,
            string host = null,
            System.Collections.Generic.IReadOnlyList<string> fileIds = null,
            string userLanguage = null,
            System.Threading.CancellationToken ct = default)
        {
            // A null or blank language falls back to "de", so the body always carries a
            // userLanguage value.
            var language = string.IsNullOrWhiteSpace(userLanguage) ? "de" : userLanguage;
            // A dictionary lets optional keys be left out entirely instead of being sent as null;
            // prompt, userLanguage and newChat are always present, and a null prompt is serialized
            // as JSON null.
            var body = new System.Collections.Generic.Dictionary<string, object>
            {
                ["prompt"] = prompt,
                ["userLanguage"] = language,
                ["newChat"] = newChat,
            };
            if (!string.IsNullOrWhiteSpace(host)) body["host"] = host;
            if (openItem != null) body["openItem"] = openItem;
            if (!string.IsNullOrWhiteSpace(chatSessionId)) body["chatSessionId"] = chatSessionId;
            if (!string.IsNullOrWhiteSpace(itemKey)) body["itemKey"] = itemKey;
            // An empty provider list is still sent as [], unlike fileIds, which is dropped when it
            // has no entries.
            if (allowedProviders != null) body["allowedProviders"] = allowedProviders;
            if (!string.IsNullOrWhiteSpace(privacyMode)) body["privacyMode"] = privacyMode;
            if (!string.IsNullOrWhiteSpace(priority)) body["priority"] = priority;
            // HasValue rather than a positive check, so maxRounds 0 is sent as 0.
            if (maxRounds.HasValue) body["maxRounds"] = maxRounds.Value;
            if (fileIds != null && fileIds.Count > 0) body["fileIds"] = fileIds;

            // Uses the v2 chat endpoint; the token is refreshed if needed before the body is
            // attached.
            using (var request = await CreateAuthorizedRequest(HttpMethod.Post, "api/office/v2/chat/stream", ct))
            {
                AttachTenantHeaders(request, mandateId, instanceId);
                request.Content = new StringContent(
                    JsonSerializer.Serialize(body),
                    System.Text.Encoding.UTF8,
                    "application/json");

                // ResponseHeadersRead so the caller can stream-read the body
                // without us buffering the entire response in memory first.
                return await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            }
        }

        /// <summary>
        /// Uploads a file to the workspace file store and returns the
        /// file id.
        /// </summary>
        public async Task<string> UploadFileAsync(string filePath, string fileName, string mandateId, string instanceId, System.Threading.CancellationToken ct = default)
        {
            // Checked before any token work, so a missing path throws FileNotFoundException
            // without touching the network.
            if (string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath))
                throw new System.IO.FileNotFoundException("Upload file not found", filePath);
            // A blank name falls back to the file part of the path, e.g. "C:\tmp\a.docx" uploads
            // as "a.docx".
            fileName = string.IsNullOrWhiteSpace(fileName) ? System.IO.Path.GetFileName(filePath) : fileName;

            using (var request = await CreateAuthorizedRequest(HttpMethod.Post, "api/office/v1/files/upload", ct))
            {
                AttachTenantHeaders(request, mandateId, instanceId);
                // The form has a "file" part and, when an instance id is given, a
                // "featureInstanceId" part carrying the same value that also goes out as the
                // X-Instance-Id header.
                using (var multipart = new MultipartFormDataContent())
                {
                    // The stream must stay open until SendAsync finishes reading it, which is why
                    // the send and response handling sit inside this block.
                    using (var fileStream = System.IO.File.OpenRead(filePath))
                    {
                        // The part is typed as generic binary whatever the file's real type, and
                        // multipart.Add on the next line attaches the chosen file name.
                        var content = new StreamContent(fileStream) { Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") } };
                        multipart.Add(content, "file", fileName);
                        if (!string.IsNullOrWhiteSpace(instanceId))
                            multipart.Add(new StringContent(instanceId), "featureInstanceId");
                        request.Content = multipart;

                        using (var response = await _http.SendAsync(request, ct))
                        {
                            if (!response.IsSuccessStatusCode)
                            {
                                var raw = await response.Content.ReadAsStringAsync();
                                throw new InvalidOperationException(
                                    $"files/upload HTTP {(int)response.StatusCode}: {raw}");
                            }
                            var json = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(cancellationToken: ct);
                            // Accepts only a body shaped like {"file":{"id":"..."}} with a
                            // non-blank string id; {"file":{"id":42}} or a missing file object
                            // falls through to the throw.
                            if (json.TryGetProperty("file", out var fileObj)
                                && fileObj.TryGetProperty("id", out var idEl)
                                && idEl.ValueKind == System.Text.Json.JsonValueKind.String
                                && !string.IsNullOrWhiteSpace(idEl.GetString()))
                            {
                                return idEl.GetString();
                            }
                            throw new InvalidOperationException("files/upload response missing file.id");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uploads in-memory file bytes to the workspace and returns the file id.
        /// The bytes are written to a temporary file that is removed afterwards.
        /// </summary>
        public async Task<string> UploadFileBytesAsync(byte[] bytes, string fileName, string mandateId, string instanceId, System.Threading.CancellationToken ct = default)
        {
            // Both checks run before anything is written to disk, so bad input leaves no temporary
            // file.
            if (bytes == null || bytes.Length == 0)
                throw new ArgumentException("Upload payload is empty", nameof(bytes));
            if (string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentException("fileName is required", nameof(fileName));

            // The "N" format gives 32 hex digits without hyphens, making the name unique, and
            // GetFileName strips directory parts, so "sub\report.pdf" yields "melnoria-upload-<32
            // hex>-report.pdf" inside the temp folder.
            var tempPath = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                "melnoria-upload-" + Guid.NewGuid().ToString("N") + "-" + System.IO.Path.GetFileName(fileName));
            try
            {
                System.IO.File.WriteAllBytes(tempPath, bytes);
                // The caller's fileName, not the temporary name, is passed on, so the server sees
                // "report.pdf" rather than the prefixed name.
                return await UploadFileAsync(tempPath, fileName, mandateId, instanceId, ct);
            }
            finally
            {
                // Runs after success, failure or cancellation; a failed delete is ignored so it
                // cannot replace the upload's result or exception.
                try { System.IO.File.Delete(tempPath); } catch { /* best effort */ }
            }
        }

        /// <summary>
        /// Returns the body bytes and a file name taken from Content-Disposition, falling back to
        /// the file id when the header gives none.
        /// </summary>
        public async Task<(byte[] Bytes, string FileName)> DownloadFileAsync(
            string fileId,
            string mandateId,
            string instanceId,
            System.Threading.CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(fileId))
                throw new ArgumentException("fileId is required", nameof(fileId));

            // The id is escaped so it occupies exactly one path segment.
            var path = $"api/office/v1/files/{Uri.EscapeDataString(fileId)}/download";
            using (var request = await CreateAuthorizedRequest(HttpMethod.Get, path, ct))
            {
                AttachTenantHeaders(request, mandateId, instanceId);
                using (var response = await _http.SendAsync(request, ct))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var raw = await response.Content.ReadAsStringAsync();
                        throw new InvalidOperationException(
                            $"files/download HTTP {(int)response.StatusCode}: {raw}");
                    }

                    // The whole body is buffered in memory, unlike the streaming chat call.
                    var bytes = await response.Content.ReadAsByteArrayAsync();
                    // Stays as the file id if the response has no Content-Disposition or neither
                    // name form.
                    var fileName = fileId;
                    var contentDispositionFileNameStar = response.Content.Headers.ContentDisposition?.FileNameStar;
                    if (contentDispositionFileNameStar != null)
                    {
                        // FileNameStar already holds the decoded filename* value, so for example
                        // "report%20Q1.docx" on the wire arrives here as "report Q1.docx".
                        fileName = contentDispositionFileNameStar;
                    }
                    else
                    {
                        // The plain filename parameter can arrive quoted, so Trim removes
                        // surrounding quotes: "\"a.docx\"" becomes "a.docx".
                        var fileNameValue = response.Content.Headers.ContentDisposition?.FileName;
                        if (fileNameValue != null)
                        {
                            fileName = fileNameValue.Trim('"');
                        }
                    }
                    return (bytes, fileName);
                }
            }
        }

        /// <summary>
        /// Lists recent chats, optionally filtered by itemKey and host.
        /// </summary>
        public async Task<JsonElement> ListChatsAsync(string mandateId, string instanceId, string itemKey = null, string host = null, System.Threading.CancellationToken ct = default)
        {
            // Only non-blank filters are added: both give "?itemKey=...&host=...", one gives just
            // that pair, and none leaves the path bare.
            var query = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(itemKey)) query.Add($"itemKey={Uri.EscapeDataString(itemKey)}");
            if (!string.IsNullOrWhiteSpace(host)) query.Add($"host={Uri.EscapeDataString(host)}");
            var qs = query.Count > 0 ? "?" + string.Join("&", query) : "";
            // The query string rides inside the relative path; ApiUrl only trims leading slashes,
            // so the query passes through unchanged.
            using (var request = await CreateAuthorizedRequest(HttpMethod.Get, $"api/office/v2/chats{qs}", ct))
            {
                AttachTenantHeaders(request, mandateId, instanceId);
                using (var response = await _http.SendAsync(request, ct))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var raw = await response.Content.ReadAsStringAsync();
                        throw new InvalidOperationException(
                            $"chats HTTP {(int)response.StatusCode}: {raw}");
                    }
                    return await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken: ct);
                }
            }
        }

        /// <summary>
        /// Goes through the authorized path with tenant headers even though the route sits under
        /// api/help rather than the office prefix.
        /// </summary>
        public async Task<JsonElement> ListHelpArticlesAsync(
            string lang,
            string mandateId,
            string instanceId,
            System.Threading.CancellationToken ct = default)
        {
            var path = "api/help/articles";
            // With no language the path has no query at all, leaving the server to choose.
            if (!string.IsNullOrWhiteSpace(lang))
            {
                path += "?lang=" + Uri.EscapeDataString(lang);
            }
            using (var request = await CreateAuthorizedRequest(HttpMethod.Get, path, ct))
            {
                AttachTenantHeaders(request, mandateId, instanceId);
                using (var response = await _http.SendAsync(request, ct))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var raw = await response.Content.ReadAsStringAsync();
                        throw new InvalidOperationException(
                            $"help/articles HTTP {(int)response.StatusCode}: {raw}");
                    }
                    return await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken: ct);
                }
            }
        }

        public async Task<JsonElement> GetHelpArticleAsync(
            string articleId,
            string lang,
            string mandateId,
            string instanceId,
            System.Threading.CancellationToken ct = default)
        {
            // Validated before token work so a blank id never causes a refresh or a request.
            if (string.IsNullOrWhiteSpace(articleId))
                throw new ArgumentException("articleId is required", nameof(articleId));

            // The id is escaped into one segment; lang is appended as a query only when given.
            var path = $"api/help/articles/{Uri.EscapeDataString(articleId)}";
            if (!string.IsNullOrWhiteSpace(lang))
            {
                path += "?lang=" + Uri.EscapeDataString(lang);
            }
            using (var request = await CreateAuthorizedRequest(HttpMethod.Get, path, ct))
            {
                AttachTenantHeaders(request, mandateId, instanceId);
                using (var response = await _http.SendAsync(request, ct))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var raw = await response.Content.ReadAsStringAsync();
                        throw new InvalidOperationException(
                            $"help/article HTTP {(int)response.StatusCode}: {raw}");
                    }
                    return await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken: ct);
                }
            }
        }

        /// <summary>
        /// Rejects a blank session id, then reads that session's message list with tenant headers.
        /// </summary>
        public async Task<JsonElement> GetChatMessagesAsync(string chatSessionId, string mandateId, string instanceId, System.Threading.CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(chatSessionId))
                throw new ArgumentException("chatSessionId is required", nameof(chatSessionId));
            using (var request = await CreateAuthorizedRequest(HttpMethod.Get, $"api/office/v2/chats/{Uri.EscapeDataString(chatSessionId)}/messages", ct))
            {
                AttachTenantHeaders(request, mandateId, instanceId);
                using (var response = await _http.SendAsync(request, ct))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var raw = await response.Content.ReadAsStringAsync();
                        throw new InvalidOperationException(
                            $"chats/messages HTTP {(int)response.StatusCode}: {raw}");
                    }
                    return await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken: ct);
                }
            }
        }

        /// <summary>
        /// Deletes a chat session.
        /// </summary>
        public async Task DeleteChatAsync(string chatSessionId, string mandateId, string instanceId, System.Threading.CancellationToken ct = default)
        {
            // On success the response body is not read; only the status matters.
            if (string.IsNullOrWhiteSpace(chatSessionId))
                throw new ArgumentException("chatSessionId is required", nameof(chatSessionId));
            using (var request = await CreateAuthorizedRequest(HttpMethod.Delete, $"api/office/v2/chats/{Uri.EscapeDataString(chatSessionId)}", ct))
            {
                AttachTenantHeaders(request, mandateId, instanceId);
                using (var response = await _http.SendAsync(request, ct))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var raw = await response.Content.ReadAsStringAsync();
                        throw new InvalidOperationException(
                            $"chats DELETE HTTP {(int)response.StatusCode}: {raw}");
                    }
                }
            }
        }

        /// <summary>
        /// Confirms an outline. The confirm token, when given, is sent in the
        /// request body.
        /// </summary>
        public async Task ConfirmOutlineAsync(
            string outlineId,
            string confirmToken,
            string mandateId,
            string instanceId,
            System.Threading.CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(outlineId))
                throw new ArgumentException("outlineId is required", nameof(outlineId));
            var path = $"api/office/v1/outline/{Uri.EscapeDataString(outlineId)}/confirm";
            // An empty dictionary serializes to {}, so the request always carries a JSON object
            // even without a confirm token.
            var bodyDict = new System.Collections.Generic.Dictionary<string, object>();
            if (!string.IsNullOrWhiteSpace(confirmToken))
                bodyDict["confirmToken"] = confirmToken;

            using (var request = await CreateAuthorizedRequest(HttpMethod.Post, path, ct))
            {
                AttachTenantHeaders(request, mandateId, instanceId);
                request.Content = new StringContent(
                    JsonSerializer.Serialize(bodyDict),
                    System.Text.Encoding.UTF8,
                    "application/json");
                using (var response = await _http.SendAsync(request, ct))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var raw = await response.Content.ReadAsStringAsync();
                        throw new InvalidOperationException(
                            $"outline/confirm HTTP {(int)response.StatusCode}: {raw}");
                    }
                }
            }
        }

        /// <summary>
        /// Asks the server to stop an active chat stream.
        /// </summary>
        public async Task StopChatAsync(string chatSessionId, string mandateId, string instanceId, System.Threading.CancellationToken ct = default)
        {
            // The session id is required and is sent in the body, not in the path.
            if (string.IsNullOrWhiteSpace(chatSessionId))
                throw new ArgumentException("chatSessionId is required", nameof(chatSessionId));
            var body = new System.Collections.Generic.Dictionary<string, object>
            {
                ["chatSessionId"] = chatSessionId,
            };
            using (var request = await CreateAuthorizedRequest(HttpMethod.Post, "api/office/v2/chat/stop", ct))
            {
                AttachTenantHeaders(request, mandateId, instanceId);
                request.Content = new StringContent(
                    JsonSerializer.Serialize(body),
                    System.Text.Encoding.UTF8,
                    "application/json");
                using (var response = await _http.SendAsync(request, ct))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var raw = await response.Content.ReadAsStringAsync();
                        throw new InvalidOperationException(
                            $"chat/stop HTTP {(int)response.StatusCode}: {raw}");
                    }
                }
            }
        }

        /// <summary>
        /// Submits the result of a locally-executed tool call back to the server
        /// (<c>POST /api/office/v2/chat/tool-result</c>).
        /// </summary>
        /// <param name="chatSessionId">The chat session the tool call belongs to.</param>
        /// <param name="toolCallId">Id of the tool call being answered.</param>
        /// <param name="toolName">Name of the tool.</param>
        /// <param name="success">Whether the local tool succeeded.</param>
        /// <param name="data">Tool result text; sent as an empty string when null.</param>
        /// <param name="error">Error detail.</param>
        public async Task SubmitToolResultAsync(
            string chatSessionId,
            string toolCallId,
            string toolName,
            bool success,
            string data,
            string error,
            string mandateId,
            string instanceId,
            System.Threading.CancellationToken ct = default)
        {
            // A null data becomes "", while a null error stays in the dictionary and is serialized
            // as JSON null; the ids and tool name are passed through without checks.
            var body = new System.Collections.Generic.Dictionary<string, object>
            {
                ["chatSessionId"] = chatSessionId,
                ["toolCallId"] = toolCallId,
                ["toolName"] = toolName,
                ["success"] = success,
                ["data"] = data ?? "",
                ["error"] = error,
            };
            using (var request = await CreateAuthorizedRequest(HttpMethod.Post, "api/office/v2/chat/tool-result", ct))
            {
                AttachTenantHeaders(request, mandateId, instanceId);
                request.Content = new StringContent(
                    JsonSerializer.Serialize(body),
                    System.Text.Encoding.UTF8,
                    "application/json");
                using (var response = await _http.SendAsync(request, ct))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var raw = await response.Content.ReadAsStringAsync();
                        throw new InvalidOperationException(
                            $"tool-result HTTP {(int)response.StatusCode}: {raw}");
                    }
                }
            }
        }

        /// <summary>
        /// Uses IsNullOrEmpty rather than IsNullOrWhiteSpace, so a whitespace-only id is still
        /// sent; TryAddWithoutValidation adds the value without header-format checks.
        /// </summary>
        private static void AttachTenantHeaders(HttpRequestMessage request, string mandateId, string instanceId)
        {
            if (!string.IsNullOrEmpty(mandateId))
                request.Headers.TryAddWithoutValidation("X-Mandate-Id", mandateId);
            if (!string.IsNullOrEmpty(instanceId))
                request.Headers.TryAddWithoutValidation("X-Instance-Id", instanceId);
        }

        /// <summary>
        /// Leaves the token store and a caller-supplied HttpClient untouched.
        /// </summary>
        public void Dispose()
        {
            if (_ownsHttp)
                _http.Dispose();
        }

        /// <summary>
        /// Trims trailing slashes so ApiUrl can join with exactly one slash.
        /// </summary>
        private string ApiRoot()
        {
            return _environment.ApiBaseUrl.TrimEnd('/');
        }

        private Uri ApiUrl(string relativePath)
        {
            return new Uri(ApiRoot() + "/" + relativePath.TrimStart('/'));
        }

        /// <summary>
        /// Builds an HttpRequestMessage with the current Bearer token attached.
        /// Refreshes the token first if it's near/past expiry.
        /// </summary>
        private async Task<HttpRequestMessage> CreateAuthorizedRequest(HttpMethod method, string path, System.Threading.CancellationToken ct)
        {
            // Loaded fresh on every request, so a token saved by another method or a refresh is
            // used immediately.
            var bundle = _tokenStore.Load()
                ?? throw new InvalidOperationException("Not logged in — no token store");

            // Names are compared case-insensitively, so "Prod" and "prod" count as the same
            // environment.
            if (!string.Equals(bundle.Environment, _environment.Name, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"Stored token is for '{bundle.Environment}', current env is '{_environment.Name}'. Please login again.");

            // Refreshes when expiry falls within the next minute: expiry 12:00:30 and now 11:59:45
            // give 12:00:45, which is later, so the token is refreshed first.
            if (bundle.ExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(1))
                bundle = await RefreshAsync(bundle, ct);

            // Built after any refresh so the header carries the newest access token.
            var request = new HttpRequestMessage(method, ApiUrl(path));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bundle.AccessToken);
            return request;
        }

        /// <summary>
        /// Sends the refresh token without a bearer header; a failure status throws
        /// HttpRequestException before anything is saved, so the stored bundle stays as it was.
        /// </summary>
        private async Task<TokenBundle> RefreshAsync(TokenBundle current, System.Threading.CancellationToken ct)
        {
            using (var response = await _http.PostAsJsonAsync(ApiUrl("api/office/v1/auth/refresh"),
                new { refreshToken = current.RefreshToken }, ct))
            {
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken: ct);
                // Mandate and instance ids are copied from the old bundle so a saved tenant
                // selection survives renewal, and the bundle is stamped with the current
                // environment name.
                var refreshed = new TokenBundle
                {
                    AccessToken = json.GetProperty("accessToken").GetString(),
                    RefreshToken = json.GetProperty("refreshToken").GetString(),
                    ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(json.GetProperty("expiresIn").GetInt32()),
                    Environment = _environment.Name,
                    MandateId = current.MandateId,
                    InstanceId = current.InstanceId,
                };
                // Saved so the next request loads the new expiry and does not refresh again.
                _tokenStore.Save(refreshed);
                return refreshed;
            }
        }
    }
}
