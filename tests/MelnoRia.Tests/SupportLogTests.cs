/*
 * Checks that SupportLog.Redact replaces only secret values with ***: bearer tokens, access and
 * refresh tokens, the code query parameter and client secrets. The key names, the other query
 * parameters and plain text stay as they are.
 */
using MelnoRia.Core.Logging;
using Xunit;

namespace MelnoRia.Tests;

public sealed class SupportLogTests
{
    [Theory]
    [InlineData("Authorization: Bearer abc.def next", "Authorization: Bearer *** next")]
    [InlineData("access_token=a1 Refresh-Token: r2", "access_token=*** Refresh-Token: ***")]
    [InlineData("GET /callback?code=xyz&state=1", "GET /callback?code=***&state=1")]
    [InlineData("client_secret = s3", "client_secret = ***")]
    [InlineData("plain text", "plain text")]
    public void Redact_hides_only_the_secret_values(string text, string redacted) =>
        Assert.Equal(redacted, SupportLog.Redact(text));
}
