/*
 * Runs the local end of a browser-based authorization-code login with PKCE. Construction picks a
 * free loopback port, builds RedirectUri, and creates a verifier together with its S256 challenge.
 * WaitForCodeAsync then listens until the browser requests /callback and returns the code. The
 * caller sends RedirectUri and CodeChallenge with the authorization request and later exchanges
 * the code together with CodeVerifier. WaitForCodeAsync stops the shared HttpListener on every
 * exit.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MelnoRia.Core.Auth;

/// <summary>
/// Office login: loopback redirect + PKCE.
/// </summary>
public sealed class LoopbackAuthServer : IDisposable
{
    private readonly string _codeVerifier;
    private readonly string _codeChallenge;
    private readonly HttpListener _listener = new();

    public LoopbackAuthServer()
    {
        (_codeVerifier, _codeChallenge) = CreatePkcePair();
        Port = PickFreePort();
        RedirectUri = $"http://127.0.0.1:{Port}/callback";
        // The listener prefix uses the same host and port as RedirectUri, so the browser's
        // redirect reaches this listener.
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
    }

    public int Port { get; }
    public string RedirectUri { get; }
    public string CodeVerifier => _codeVerifier;
    public string CodeChallenge => _codeChallenge;

    public void Start()
    {
        // This check makes Start idempotent, because WaitForCodeAsync calls Start again even if
        // the caller already did.
        if (_listener.IsListening)
            return;
        _listener.Start();
    }

    public async Task<string> WaitForCodeAsync(CancellationToken cancellationToken = default)
    {
        Start();
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var contextTask = _listener.GetContextAsync();
                // GetContextAsync takes no token, so it is raced against an infinite delay that
                // ends only on cancellation. If the delay wins, the pending accept is abandoned
                // and the finally block stops the listener.
                if (await Task.WhenAny(contextTask, Task.Delay(Timeout.Infinite, cancellationToken)) != contextTask)
                    throw new OperationCanceledException(cancellationToken);
                var context = await contextTask;
                var path = context.Request.Url?.AbsolutePath ?? "";
                // Any other path, such as a favicon request, gets a 404, and the loop waits for
                // the next request.
                if (!path.Equals("/callback", StringComparison.OrdinalIgnoreCase))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }

                var query = ParseQuery(context.Request.Url?.Query ?? "");
                query.TryGetValue("error", out var error);
                query.TryGetValue("code", out var code);
                // The page is written and closed before any error is thrown, so the browser tab
                // still gets a response. The error text is HTML-encoded before it is echoed into
                // the page.
                var html = error == null
                    ? "<html><body><h2>MelnoRia</h2><p>Panel connected. You can close this tab and continue in Word/Outlook or stay on the GARVARIO page in your other browser tab.</p></body></html>"
                    : $"<html><body><h2>MelnoRia</h2><p>Login failed: {WebUtility.HtmlEncode(error)}</p></body></html>";
                var ct = Encoding.UTF8.GetBytes(html);
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.ContentLength64 = ct.Length;
                await context.Response.OutputStream.WriteAsync(ct, 0, ct.Length);
                context.Response.Close();

                if (!string.IsNullOrEmpty(error))
                {
                    if (string.Equals(error, "mfa_required", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(
                            "MFA required — complete MFA once in the web app (garvario.vendor.example), then retry Office login.");
                    throw new InvalidOperationException($"OAuth error: {error}");
                }
                // Example: /callback?code=abc&state=1 returns "abc", while
                // /callback?error=access_denied throws InvalidOperationException naming that
                // error.
                if (string.IsNullOrEmpty(code))
                    throw new InvalidOperationException("OAuth callback missing code");
                return code;
            }
            throw new OperationCanceledException(cancellationToken);
        }
        finally
        {
            if (_listener.IsListening)
                _listener.Stop();
        }
    }

    public void Dispose()
    {
        try
        {
            if (_listener.IsListening)
                _listener.Stop();
        }
        catch
        {
            // ignore
        }
        _listener.Close();
    }

    private static int PickFreePort()
    {
        // Binding to port 0 lets the OS assign a free port, which is read back and released so the
        // HttpListener can claim it.
        var tcp = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        return port;
    }

    private static (string Verifier, string Challenge) CreatePkcePair()
    {
        // 32 random bytes give a 43-character base64url verifier. The challenge is the base64url
        // form of the SHA-256 hash of the verifier's ASCII bytes, also 43 characters.
        var bytes = new byte[32];
        using (var rng = RandomNumberGenerator.Create())
            rng.GetBytes(bytes);
        var verifier = Base64UrlEncode(bytes);
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.ASCII.GetBytes(verifier));
        return (verifier, Base64UrlEncode(hash));
    }

    private static string Base64UrlEncode(byte[] data)
    {
        var s = Convert.ToBase64String(data);
        // Base64url form drops the padding and maps '+' to '-' and '/' to '_', so the value fits
        // in a URL without escaping.
        return s.TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var q = query.StartsWith("?", StringComparison.Ordinal) ? query.Substring(1) : query;
        foreach (var part in q.Split(['&'], StringSplitOptions.RemoveEmptyEntries))
        {
            var idx = part.IndexOf('=');
            // Parts without '=' or with an empty key are skipped. A repeated key keeps its last
            // value, and keys match case-insensitively.
            if (idx <= 0)
                continue;
            var key = Uri.UnescapeDataString(part.Substring(0, idx));
            // UnescapeDataString decodes %XX sequences but leaves '+' untouched, so "a%2Fb"
            // becomes "a/b" while "a+b" stays as it is.
            var val = Uri.UnescapeDataString(part.Substring(idx + 1));
            dict[key] = val;
        }
        return dict;
    }
}
