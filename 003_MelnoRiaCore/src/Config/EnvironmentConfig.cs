/*
 * Maps an environment name to its API and web base URLs and builds billing page links from the web
 * base. Resolve treats blank input as main, trims the name, matches it case-insensitively, and
 * throws for anything outside the three presets.
 */
namespace MelnoRia.Core.Config;

/// <summary>
/// Environment presets.
/// </summary>
public sealed class EnvironmentConfig
{
    public string Name { get; init; } = "";
    public string ApiBaseUrl { get; init; } = "";
    public string WebBaseUrl { get; init; } = "";

    /// <summary>
    /// Account/billing tab (not GARVARIO base URL).
    /// </summary>
    public string UpgradeUrl =>
        string.IsNullOrWhiteSpace(WebBaseUrl)
            ? ""
            : WebBaseUrl.TrimEnd('/') + "/billing?tab=subscription&source=office";

    /// <summary>
    /// Appends mandateId with '&amp;' because UpgradeUrl already carries a query string; for
    /// example, mandate "a b" adds "&amp;mandateId=a%20b". A blank mandate returns the bare billing
    /// URL, and an environment without WebBaseUrl throws.
    /// </summary>
    public string SubscriptionPageUrl(string? mandateId)
    {
        var baseUrl = UpgradeUrl;
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new InvalidOperationException($"Environment '{Name}' has no WebBaseUrl for billing.");
        if (string.IsNullOrWhiteSpace(mandateId))
            return baseUrl;
        return baseUrl + "&mandateId=" + Uri.EscapeDataString(mandateId);
    }

    /// <summary>
    /// Every Resolve call returns one of these shared instances; their init-only properties cannot
    /// be reassigned after construction.
    /// </summary>
    public static IReadOnlyDictionary<string, EnvironmentConfig> Presets { get; } =
        new Dictionary<string, EnvironmentConfig>(StringComparer.OrdinalIgnoreCase)
        {
            ["main"] = new()
            {
                Name = "main",
                ApiBaseUrl = "https://api.vendor.example",
                WebBaseUrl = "https://garvario.vendor.example",
            },
            ["int"] = new()
            {
                Name = "int",
                ApiBaseUrl = "https://api-int.vendor.example",
                WebBaseUrl = "https://garvario-int.vendor.example",
            },
            ["dev"] = new()
            {
                Name = "dev",
                ApiBaseUrl = "http://localhost:8000",
                WebBaseUrl = "http://localhost:8080",
            },
        };

    public static EnvironmentConfig Resolve(string? environmentName)
    {
        var name = string.IsNullOrWhiteSpace(environmentName) ? "main" : environmentName.Trim();
        if (!Presets.TryGetValue(name, out var config))
            throw new ArgumentException($"Unknown environment '{name}'. Expected: main | int | dev.");
        return config;
    }
}
