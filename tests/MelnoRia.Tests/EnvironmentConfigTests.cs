/*
 * Checks environment lookup by name and the building of the subscription page link.
 */
using MelnoRia.Core.Config;
using Xunit;

namespace MelnoRia.Tests;

public sealed class EnvironmentConfigTests
{
    [Fact]
    public void Resolve_falls_back_to_main_ignores_case_and_refuses_unknown_names()
    {
        // Blank resolves to main. Names are trimmed and matched in any case, and unknown names
        // throw.
        Assert.Equal("main", EnvironmentConfig.Resolve("  ").Name);
        Assert.Equal("https://api-int.vendor.example", EnvironmentConfig.Resolve(" INT ").ApiBaseUrl);
        var dev = EnvironmentConfig.Resolve("dev");
        Assert.Equal(("http://localhost:8000", "http://localhost:8080"), (dev.ApiBaseUrl, dev.WebBaseUrl));
        Assert.Throws<ArgumentException>(() => EnvironmentConfig.Resolve("prod"));
    }

    [Fact]
    public void Subscription_url_adds_the_escaped_mandate_to_the_billing_tab()
    {
        var env = new EnvironmentConfig { Name = "x", WebBaseUrl = "https://web.example/" };
        // The base's trailing slash is not doubled. The mandate id is escaped, so "a b&c" becomes
        // a%20b%26c. Without a web base the call throws.
        Assert.Equal("https://web.example/billing?tab=subscription&source=office", env.SubscriptionPageUrl(null));
        Assert.Equal("https://web.example/billing?tab=subscription&source=office&mandateId=a%20b%26c", env.SubscriptionPageUrl("a b&c"));
        Assert.Throws<InvalidOperationException>(() => new EnvironmentConfig { Name = "x" }.SubscriptionPageUrl("m"));
    }
}
