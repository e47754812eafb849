/*
 * Checks how LoopbackAuthServer handles the OAuth redirect on 127.0.0.1. WaitForCodeAsync is
 * started before any request is made. A request to a path other than RedirectUri gets a 404 and
 * does not end the wait. A callback that carries a code shows a page and completes the wait with
 * the decoded code. A callback without a code still shows a page, but the wait then fails with
 * InvalidOperationException.
 */
using System.Net;
using System.Net.Http;
using MelnoRia.Core.Auth;
using Xunit;

namespace MelnoRia.Tests;

public sealed class LoopbackAuthServerTests
{
    private static readonly HttpClient Http = new();

    [Fact]
    public async Task Callback_code_is_returned_after_stray_requests_are_refused()
    {
        using var server = new LoopbackAuthServer();
        // The wait is started first so that the requests below are the ones it sees.
        var wait = server.WaitForCodeAsync();

        var stray = await Http.GetAsync($"http://127.0.0.1:{server.Port}/favicon.ico");
        var page = await Http.GetStringAsync(server.RedirectUri + "?state=s&code=a%2Bb");

        Assert.Equal(HttpStatusCode.NotFound, stray.StatusCode);
        Assert.Contains("Panel connected", page);
        // The percent-encoded code "a%2Bb" comes back decoded as "a+b".
        Assert.Equal("a+b", await wait);
    }

    [Theory]
    [InlineData("?error=%3Cb%3E", "OAuth error: <b>", "Login failed: &lt;b&gt;")]
    [InlineData("?error=MFA_REQUIRED", "MFA required", "Login failed: MFA_REQUIRED")]
    [InlineData("?state=s", "OAuth callback missing code", "Panel connected")]
    public async Task Callback_without_a_code_fails_after_showing_the_page(string query, string error, string page)
    {
        using var server = new LoopbackAuthServer();
        var wait = server.WaitForCodeAsync();

        // The error text is HTML-encoded before it goes onto the page, so "<b>" appears as
        // "&lt;b&gt;".
        Assert.Contains(page, await Http.GetStringAsync(server.RedirectUri + query));
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => wait);
        Assert.StartsWith(error, ex.Message);
    }
}
