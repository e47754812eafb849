/*
 * Drives the pane's account messages through a Word Office process started on a per-test data
 * home, writing JSON lines to it and reading its replies and support log. Sign-in is done by
 * PlatformFixture.SignIn into the token store the pane reads. Each test therefore starts from a
 * chosen stored session and checks the auth.state transitions, the stored TokenBundle and env.txt.
 * Platform switches set the paid, login and token-lifetime behaviour per test, and Dispose resets
 * all three for later tests in the Platform collection. The last test calls OfficeApiClient and
 * LoopbackAuthServer directly to check that failed code exchanges leave the store empty.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using MelnoRia.Core.Api;
using MelnoRia.Core.Auth;
using MelnoRia.Core.Config;
using Xunit;

namespace MelnoRia.Tests;

/// <summary>
/// P1-P4 and P13: the pane's account jobs, driven as the page drives them (JSON lines into `OfficeHost word`) against
/// the platform stand-in. Mono cannot hand a URL to a browser (Process.Start(url) never reaches xdg-open), so the
/// browser's part and the first sign-in are done here with Core's own classes, as LoginAsync joins them, into the
/// token store the pane reads; the pane then restores that session.
/// </summary>
[Collection("Platform")]
public sealed class PaneAccountTests : IDisposable
{
    private readonly PlatformFixture _platform;
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own data home and tokens.
    /// </summary>
    private readonly string _dataHome = StandIn.NewDataHome();
    /// <summary>
    /// Opened on the directory under the data home that the tests expect the pane to use, so Load
    /// shows what the pane stored or removed.
    /// </summary>
    private readonly TokenStore _tokens;

    public PaneAccountTests(PlatformFixture platform)
    {
        _platform = platform;
        _tokens = new TokenStore(Path.Combine(_dataHome, "RalvaLix", "MelnoRia"));
    }

    /// <summary>
    /// The tests expect this file to hold exactly the environment name.
    /// </summary>
    private string EnvTxt => File.ReadAllText(Path.Combine(_dataHome, "RalvaLix", "MelnoRia", "env.txt"));

    /// <summary>
    /// Stores tokens for the user directly. Without a mandateId and instanceId, the pane has to
    /// choose the instance itself or ask for it on start.
    /// </summary>
    private TokenBundle SignIn(string user = "anna.meier", string? mandateId = null, string? instanceId = null) =>
        _platform.SignIn(_dataHome, user, mandateId, instanceId);

    /// <summary>
    /// Starts a Word process, waits for its host.info and answers ui.ready; each test then reads
    /// the next auth.state.
    /// </summary>
    private StandIn Word()
    {
        var office = StandIn.Office("word", _dataHome);
        office.Next("host.info");
        office.Send("{\"type\":\"ui.ready\"}");
        return office;
    }

    /// <summary>
    /// Matches messages whose state property equals the given string.
    /// </summary>
    private static Func<JsonElement, bool> State(string state) => m => m.GetProperty("state").GetString() == state;

    [Fact]
    public void Login_reports_the_browser_failure_and_stays_signed_out()
    {
        using var office = Word();
        // The login cannot open a browser, so the state goes to signingIn and back to signedOut,
        // with an error naming the environment and its base URL.
        office.Next("auth.state", State("signedOut"));
        office.Send("{\"type\":\"auth.login\"}");
        office.Next("auth.state", State("signingIn"));
        Assert.StartsWith("Opening GARVARIO login for dev", office.Next("system").GetProperty("message").GetString());
        office.Next("auth.state", State("signedOut"));
        Assert.StartsWith("Login failed (dev → http://localhost:8000): ", office.Next("error").GetProperty("message").GetString());
        // The failed login stored nothing.
        Assert.Null(_tokens.Load());

        // Signed in elsewhere (the test's own sign-in): auth.refresh picks the session up.
        SignIn(mandateId: "m-alpha", instanceId: "i-alpha-main");
        office.Send("{\"type\":\"auth.refresh\"}");
        Assert.Equal("anna.meier", office.Next("auth.state", State("signedIn")).GetProperty("user").GetString());
    }

    [Fact]
    public void Sign_in_asks_for_the_instance_and_a_restart_restores_the_session()
    {
        // The stored session has no mandate or instance. This user has three instances and one
        // mandate without any, so the pane offers a choice.
        SignIn();
        using (var office = Word())
        {
            office.Next("auth.state", State("selectingInstance"));
            var offer = office.Next("auth.selectInstance").GetProperty("instances");
            Assert.Equal(3, offer.GetProperty("instances").GetArrayLength());
            Assert.Equal("m-gamma", offer.GetProperty("mandatesWithoutInstance")[0].GetProperty("mandateId").GetString());

            // Picking an instance signs in. This account is billing-blocked by default, and the
            // pane then sends bootstrap, office.status and a German catalog.
            office.Send("{\"type\":\"auth.selectInstance\",\"mandateId\":\"m-alpha\",\"instanceId\":\"i-alpha-team\"}");
            var state = office.Next("auth.state", State("signedIn"));
            Assert.Equal(("anna.meier", "i-alpha-team"), (state.GetProperty("user").GetString(), state.GetProperty("instanceId").GetString()));
            Assert.True(state.GetProperty("entitlements").GetProperty("billingBlocked").GetBoolean());
            Assert.Equal("m-alpha", office.Next("bootstrap").GetProperty("data").GetProperty("mandate").GetProperty("id").GetString());
            Assert.True(office.Next("office.status").GetProperty("loggedIn").GetBoolean());
            Assert.Equal("Anmelden", office.Next("i18n.catalog", m => m.GetProperty("lang").GetString() == "de")
                .GetProperty("data").GetProperty("dict").GetProperty("auth.signIn").GetString());
            // The pick is written to the store, and env.txt holds the default environment, dev.
            Assert.Equal("i-alpha-team", _tokens.Load()!.InstanceId);
            Assert.Equal("dev", EnvTxt);
            office.Send(":quit");
            office.WaitForExit();
        }

        // A second process restores the stored instance directly and never enters
        // selectingInstance.
        using (var office = Word())
        {
            Assert.Equal("i-alpha-team", office.Next("auth.state", State("signedIn")).GetProperty("instanceId").GetString());
            Assert.DoesNotContain("selectingInstance", office.Log);
        }
    }

    [Fact]
    public void One_instance_signs_in_without_asking_in_the_account_language()
    {
        // This user has a single instance, which is taken without a prompt, and gets an English
        // catalog.
        SignIn("ben.keller");
        using var office = Word();
        Assert.Equal("i-keller", office.Next("auth.state", State("signedIn")).GetProperty("instanceId").GetString());
        Assert.Equal("Sign in", office.Next("i18n.catalog", m => m.GetProperty("lang").GetString() == "en")
            .GetProperty("data").GetProperty("dict").GetProperty("auth.signIn").GetString());
        Assert.DoesNotContain("selectingInstance", office.Log);
    }

    [Fact]
    public void Switch_tenant_asks_again_cancel_keeps_the_session_and_a_new_pick_resets_the_chat()
    {
        SignIn(mandateId: "m-alpha", instanceId: "i-alpha-main");
        using var office = Word();
        office.Next("auth.state", State("signedIn"));
        office.Next("bootstrap");

        // switchTenant offers the instances again, and cancelSelect returns to signedIn with the
        // old instance.
        office.Send("{\"type\":\"auth.switchTenant\"}");
        office.Next("auth.state", State("selectingInstance"));
        office.Next("auth.selectInstance");
        office.Send("{\"type\":\"auth.cancelSelect\"}");
        Assert.Equal("i-alpha-main", office.Next("auth.state", State("signedIn")).GetProperty("instanceId").GetString());

        office.Send("{\"type\":\"auth.switchTenant\"}");
        office.Next("auth.selectInstance");
        // A different pick resets the chat with mode tenantChanged, then signs in, and both the
        // mandate and the instance are stored.
        office.Send("{\"type\":\"auth.selectInstance\",\"mandateId\":\"m-beta\",\"instanceId\":\"i-beta\"}");
        Assert.Equal("tenantChanged", office.Next("chat.reset").GetProperty("mode").GetString());
        Assert.Equal("i-beta", office.Next("auth.state", State("signedIn")).GetProperty("instanceId").GetString());
        Assert.Equal(("m-beta", "i-beta"), (_tokens.Load()!.MandateId, _tokens.Load()!.InstanceId));
    }

    [Theory]
    [InlineData("auth.logout", "i-alpha-main")]
    [InlineData("auth.cancelSelect", null)]
    public void Logout_and_cancelling_the_first_pick_sign_out(string message, string? instanceId)
    {
        // A null instanceId also leaves out the mandate, so the pane starts in selectingInstance.
        // Both messages end in logout and an empty store, and a restart starts signed out.
        SignIn(mandateId: instanceId == null ? null : "m-alpha", instanceId: instanceId);
        using (var office = Word())
        {
            office.Next("auth.state", State(instanceId == null ? "selectingInstance" : "signedIn"));
            office.Send($"{{\"type\":\"{message}\"}}");
            office.Next("logout");
            Assert.Null(_tokens.Load());
        }

        using (var office = Word())
            office.Next("auth.state", State("signedOut"));
    }

    [Fact]
    public void Env_set_rewrites_env_txt_and_signs_out()
    {
        SignIn(mandateId: "m-alpha", instanceId: "i-alpha-main");
        using var office = Word();
        office.Next("auth.state", State("signedIn"));

        // Setting a known environment signs out, clears the tokens, rewrites env.txt and sends a
        // new host.info. An unknown name only reports an error, and switching back to dev rewrites
        // the file again.
        office.Send("{\"type\":\"env.set\",\"env\":\"int\"}");
        Assert.Equal("int", office.Next("auth.state", State("signedOut")).GetProperty("env").GetString());
        office.Next("logout");
        Assert.Equal("int", office.Next("host.info").GetProperty("env").GetString());
        Assert.Equal("int", EnvTxt);
        Assert.Null(_tokens.Load());

        office.Send("{\"type\":\"env.set\",\"env\":\"staging\"}");
        Assert.StartsWith("Unknown environment 'staging'", office.Next("error").GetProperty("message").GetString());
        office.Send("{\"type\":\"env.set\",\"env\":\"dev\"}");
        Assert.Equal("dev", office.Next("host.info").GetProperty("env").GetString());
        Assert.Equal("dev", EnvTxt);
    }

    [Fact]
    public void Billing_refresh_reads_the_entitlements_and_an_unpaid_send_is_blocked()
    {
        SignIn(mandateId: "m-alpha", instanceId: "i-alpha-main");
        using var office = Word();
        office.Next("auth.state", State("signedIn"));

        // With the default unpaid account, a chat send is answered by billing.blocked with an
        // upgrade URL for the stored mandate.
        office.Send("{\"type\":\"chat.send\",\"prompt\":\"Hallo\"}");
        var blocked = office.Next("billing.blocked");
        Assert.EndsWith("/billing?tab=subscription&source=office&mandateId=m-alpha", blocked.GetProperty("upgradeUrl").GetString());
        Assert.True(blocked.GetProperty("entitlements").GetProperty("billingBlocked").GetBoolean());

        _platform.Test("paid", "{\"paid\":true}");
        office.Send("{\"type\":\"billing.refresh\"}");
        // Skips auth.state messages whose entitlements are not an object or are still blocked.
        var paid = office.Next("auth.state", m => m.GetProperty("entitlements") is { ValueKind: JsonValueKind.Object } e
            && !e.GetProperty("billingBlocked").GetBoolean());
        Assert.Equal("business", paid.GetProperty("entitlements").GetProperty("planKey").GetString());
    }

    /// <summary>The URL goes to Process.Start, which fails under Mono ("Cannot find the specified file"); what the
    /// pane decided before that is in its support log. Messages are handled in order, so settings.open comes last.</summary>
    [Fact]
    public void Billing_needs_a_tenant_legal_pages_are_terms_or_privacy_and_settings_answer()
    {
        // All messages are sent without waiting for replies. The logout in the middle removes the
        // mandate, so the second open.billing fails with the mandateId message.
        SignIn(mandateId: "m-alpha", instanceId: "i-alpha-main");
        using var office = Word();
        office.Next("auth.state", State("signedIn"));
        office.Send("{\"type\":\"open.billing\"}");
        office.Send("{\"type\":\"open.legal\",\"doc\":\"terms\"}");
        // A leading space and a capital letter still give the privacy page, as the log assertion
        // below shows; "imprint" is rejected.
        office.Send("{\"type\":\"open.legal\",\"doc\":\" Privacy\"}");
        office.Send("{\"type\":\"open.legal\",\"doc\":\"imprint\"}");
        office.Send("{\"type\":\"auth.logout\"}");
        office.Send("{\"type\":\"open.billing\"}");
        office.Send("{\"type\":\"open.settings\"}");

        office.Saw("open.legal doc must be privacy or terms");
        office.Saw("mandateId is required to open billing for the Assist mandate.");
        office.Saw("\"type\":\"settings.open\",\"env\":\"dev\",\"host\":\"word\"");
        // Joins every file in the log folder into one string, in the order GetFiles returns them.
        var log = string.Concat(Directory.GetFiles(Path.Combine(_dataHome, "RalvaLix", "MelnoRia", "logs")).Select(File.ReadAllText));
        Assert.Contains("Open billing URL for mandate m-alpha", log);
        Assert.Contains("Open legal URL /ralvalix-terms.html", log);
        Assert.Contains("Open legal URL /ralvalix-privacy.html", log);
    }

    [Fact]
    public void Expired_token_is_refreshed_when_the_session_is_restored()
    {
        // Tokens are issued already expired, and the lifetime goes back to an hour before the pane
        // starts. Restoring the session must therefore refresh and store a new access token while
        // keeping the instance.
        _platform.Test("token-lifetime", "{\"seconds\":0}");
        var expired = SignIn(mandateId: "m-alpha", instanceId: "i-alpha-main");
        _platform.Test("token-lifetime", "{\"seconds\":3600}");

        using var office = Word();
        office.Next("auth.state", State("signedIn"));
        var stored = _tokens.Load()!;
        Assert.NotEqual(expired.AccessToken, stored.AccessToken);
        Assert.Equal("i-alpha-main", stored.InstanceId);
    }

    [Fact]
    public void User_without_an_instance_is_signed_out_with_a_hint()
    {
        // A user with no instance is signed out with a German hint, and nothing is stored.
        SignIn("cleo.roth");
        using var office = Word();
        office.Next("auth.state", State("signedOut"));
        Assert.StartsWith("Kein MelnoRia für diesen Benutzer", office.Next("error").GetProperty("message").GetString());
        Assert.Null(_tokens.Load());
    }

    [Theory]
    [InlineData("access_denied", "OAuth error: access_denied")]
    [InlineData("mfa_required", "MFA required")]
    [InlineData(null, "auth/exchange HTTP 400")]
    public void Failed_sign_in_stores_no_tokens(string? loginError, string failure)
    {
        // Sets the outcome of the next login; an empty object sets no error, so that case fails at
        // the exchange.
        _platform.Test("login", loginError == null ? "{}" : $"{{\"error\":\"{loginError}\"}}");
        using var api = new OfficeApiClient(EnvironmentConfig.Resolve("dev"), _tokens);
        using var loopback = new LoopbackAuthServer();
        var code = loopback.WaitForCodeAsync();
        using (var browser = new HttpClient())
            browser.GetStringAsync(api.BuildLoginUrl(loopback.RedirectUri, loopback.CodeChallenge)).Wait();
        using var other = new LoopbackAuthServer();
        // The verifier comes from a second server, so it does not match the first server's
        // challenge. The lambda covers both reading code.Result and the exchange, so a failure
        // from either is caught.
        var ex = Assert.ThrowsAny<Exception>(() => api.ExchangeAsync(code.Result, other.CodeVerifier).Result);
        // Task.Result wraps failures in AggregateException, so the inner exception's message is
        // compared when there is one.
        Assert.StartsWith(failure, (ex.InnerException ?? ex).Message);
        Assert.Null(_tokens.Load());
    }

    public void Dispose()
    {
        // Resets the three platform switches to unpaid, the default user and one-hour tokens.
        _platform.Test("paid", "{\"paid\":false}");
        _platform.Test("login", "{\"user\":\"anna.meier\"}");
        _platform.Test("token-lifetime", "{\"seconds\":3600}");
    }
}
