/*
 * Feeds raw JSON bodies to the two static parsers and compares what comes back as tuples, so one
 * assertion covers every field.
 */
using MelnoRia.Core.Api;
using Xunit;

namespace MelnoRia.Tests;

public sealed class EntitlementSnapshotTests
{
    [Fact]
    public void Billing_fields_are_read_with_blank_and_wrong_kinds_as_missing()
    {
        // The blank planKey reads as null, while the correctly typed fields are taken as given.
        var s = EntitlementSnapshot.TryParse(
            "{\"billingBlocked\":true,\"planKey\":\" \",\"subscriptionStatus\":\"trialing\",\"availableBalance\":12.5,\"currency\":\"EUR\"}")!;
        Assert.Equal((true, null, "trialing", 12.5, "EUR"), (s.BillingBlocked, s.PlanKey, s.SubscriptionStatus, s.AvailableBalance, s.Currency));

        // Wrong kinds count as missing: the string "true" gives false and the string "12" gives a
        // null balance. With no currency, the default CHF is used.
        var t = EntitlementSnapshot.TryParse("{\"billingBlocked\":\"true\",\"availableBalance\":\"12\"}")!;
        Assert.Equal((false, null, "CHF"), (t.BillingBlocked, t.AvailableBalance, t.Currency));
        // Broken JSON gives null rather than an exception.
        Assert.Null(EntitlementSnapshot.TryParse("{oops"));
    }

    /// <summary>
    /// A code under detail, or uppercase SUBSCRIPTION_EXPIRED at top level, counts as blocked.
    /// Lowercase codes, other details and HTML do not. Either way the message falls back to the
    /// budget text and the link to null.
    /// </summary>
    [Theory]
    [InlineData("{\"detail\":{\"code\":\"billing_blocked\",\"message\":\"Limit\",\"upgradeUrl\":\"/u\"}}", true, "Limit", "/u")]
    [InlineData("{\"code\":\"SUBSCRIPTION_EXPIRED\",\"subscriptionUiPath\":\"/billing\"}", true, "Budget exhausted. Upgrade to continue.", "/billing")]
    [InlineData("{\"code\":\"subscription_expired\",\"message\":\"x\"}", false, "Budget exhausted. Upgrade to continue.", null)]
    [InlineData("{\"detail\":\"Not found\"}", false, "Budget exhausted. Upgrade to continue.", null)]
    [InlineData("<html>", false, "Budget exhausted. Upgrade to continue.", null)]
    public void Billing_blocked_error_is_told_apart_from_other_errors(string body, bool blocked, string message, string? url)
    {
        Assert.Equal(blocked, EntitlementSnapshot.TryParseBillingBlockedError(body, out var m, out var u));
        Assert.Equal((message, url), (m, u));
    }
}
