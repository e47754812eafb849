using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Xunit;

namespace MelnoRia.Tests;

/// <summary>
/// A stand-in program (stubs/OfficeHost, stubs/Platform) started as the README starts it: under mono from its build
/// folder, with the per-user folder (Mono: $XDG_DATA_HOME) given by the test. Each line it prints on standard output
/// is kept; Next takes them in order and waits for the one a test asks for.
/// </summary>
public sealed class StandIn : IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
    private readonly Process _process;
    private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
    private readonly List<string> _seen = new List<string>();

    public StandIn(string program, string arguments, string dataHome)
    {
        var exe = Path.Combine(RepoRoot(), "stubs", program, "bin", "Debug", "net48", program + ".exe");
        var info = new ProcessStartInfo("mono", $"\"{exe}\" {arguments}")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_seen) _seen.Add("stderr: " + e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>An Office stand-in for the host, its pane's per-user folder in dataHome.</summary>
    public static StandIn Office(string host, string dataHome) => new StandIn("OfficeHost", host, dataHome);

    public static string RepoRoot()
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "MelnoRia.sln")))
            dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar))!;
        return dir;
    }

    public static string NewDataHome() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "melnoria-data-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Send(string line)
    {
        _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
    }

    /// <summary>The next JSON line whose "type" is the given one (and that matches), skipping the lines before it.</summary>
    public JsonElement Next(string type, Func<JsonElement, bool>? match = null) =>
        NextLine(line => line.StartsWith("{") && _is(JsonDocument.Parse(line).RootElement, type, match));

    public JsonElement NextLine(Func<string, bool> match)
    {
        var until = DateTime.UtcNow + Wait;
        while (_lines.TryTake(out var line, until - DateTime.UtcNow > TimeSpan.Zero ? until - DateTime.UtcNow : TimeSpan.Zero))
        {
            lock (_seen) _seen.Add(line);
            if (match(line))
                return JsonDocument.Parse(line.StartsWith("{") ? line : "null").RootElement.Clone();
        }

        lock (_seen)
            throw new TimeoutException("no such line; seen:\n" + string.Join("\n", _seen));
    }

    /// <summary>Waits until a line holding the text was printed, whether or not an earlier Next passed over it.</summary>
    public void Saw(string text)
    {
        if (!Log.Contains(text))
            NextLine(line => line.Contains(text));
    }

    /// <summary>
    /// Waits for the program to end by itself (after :quit), with all it printed read. Its exit code is not asked:
    /// Mono 6.8 now and then aborts in a finalizer while the runtime shuts down, after Office has closed.
    /// </summary>
    public void WaitForExit()
    {
        Assert.True(_process.WaitForExit((int)Wait.TotalMilliseconds), "still running");
        _process.WaitForExit();
        lock (_seen)
            while (_lines.TryTake(out var line))
                _seen.Add(line);
    }

    public string Log
    {
        get { lock (_seen) return string.Join("\n", _seen); }
    }

    private static bool _is(JsonElement message, string type, Func<JsonElement, bool>? match) =>
        message.ValueKind == JsonValueKind.Object && message.TryGetProperty("type", out var t) && t.GetString() == type
        && (match == null || match(message));

    public void Dispose()
    {
        try
        {
            if (!_process.HasExited)
                _process.Kill();
        }
        catch (InvalidOperationException)
        {
        }

        _process.Dispose();
    }
}

/// <summary>
/// The platform stand-in on the ports the dev preset names, one for every test that talks to it: the tests that use
/// it share the "Platform" collection, so they never run side by side, and each puts back what it changes.
/// </summary>
public sealed class PlatformFixture : IDisposable
{
    public PlatformFixture()
    {
        Server = new StandIn("Platform", "", StandIn.NewDataHome());
        Server.NextLine(l => l.StartsWith("Platform stand-in:"));
    }

    public StandIn Server { get; }

    /// <summary>One of the platform's test-only calls (POST /test/...), e.g. Test("paid", "{\"paid\":true}").</summary>
    public void Test(string call, string json)
    {
        using var http = new System.Net.Http.HttpClient();
        // Sent again when the answer comes back garbled (see SignIn); the calls only set a value.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");
                http.PostAsync("http://localhost:8000/test/" + call, content).Result.EnsureSuccessStatusCode();
                return;
            }
            catch (AggregateException) when (attempt < 3)
            {
            }
        }
    }

    /// <summary>
    /// The pane's sign-in (PaneBridge.LoginAsync) done by Core's own classes, since Mono cannot hand the login URL to a
    /// browser: loopback, the login page followed to the callback as a browser would, the code exchanged into the
    /// token store of dataHome's per-user folder; then the tenant, when given, saved as the pane saves the user's pick.
    /// The pane started on that folder restores the session.
    /// </summary>
    public MelnoRia.Core.Auth.TokenBundle SignIn(string dataHome, string user = "anna.meier", string? mandateId = null, string? instanceId = null)
    {
        // A user signs in again when sign-in fails: seen rarely here, a request to the platform stand-in answered "The
        // server returned an invalid or unrecognized response" (Mono's HttpClient against its HttpListener).
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return _signIn(dataHome, user, mandateId, instanceId);
            }
            catch (AggregateException) when (attempt < 3)
            {
            }
        }
    }

    /// <summary>The Office stand-in for host on dataHome, its pane's session signed in with a tenant saved (SignIn), once
    /// the pane has restored it and answered bootstrap.</summary>
    public StandIn SignedInOffice(string host, string dataHome)
    {
        SignIn(dataHome, mandateId: "m-alpha", instanceId: "i-alpha-main");
        var office = StandIn.Office(host, dataHome);
        office.Next("host.info");
        office.Send("{\"type\":\"ui.ready\"}");
        office.Next("bootstrap");
        return office;
    }

    private MelnoRia.Core.Auth.TokenBundle _signIn(string dataHome, string user, string? mandateId, string? instanceId)
    {
        Test("login", $"{{\"user\":\"{user}\"}}");
        var tokens = new MelnoRia.Core.Auth.TokenStore(Path.Combine(dataHome, "RalvaLix", "MelnoRia"));
        using var api = new MelnoRia.Core.Api.OfficeApiClient(MelnoRia.Core.Config.EnvironmentConfig.Resolve("dev"), tokens);
        using var loopback = new MelnoRia.Core.Auth.LoopbackAuthServer();
        loopback.Start();
        var code = loopback.WaitForCodeAsync();
        using (var browser = new System.Net.Http.HttpClient())
            Assert.Contains("Panel connected", browser.GetStringAsync(api.BuildLoginUrl(loopback.RedirectUri, loopback.CodeChallenge)).Result);
        var bundle = api.ExchangeAsync(code.Result, loopback.CodeVerifier).Result;
        if (mandateId != null)
            api.SaveTenantSelection(mandateId, instanceId);
        return bundle;
    }

    public void Dispose() => Server.Dispose();
}

[CollectionDefinition("Platform")]
public sealed class PlatformCollection : ICollectionFixture<PlatformFixture>
{
}
