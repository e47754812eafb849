/*
 * Decides whether to offer a newer release. It pulls a three-part version out of release-notes
 * text, compares versions numerically, and keeps the time of the last check in a small JSON file.
 * ShouldOffer needs both of its strings to parse as versions. LoadLastCheckUtc and
 * SaveLastCheckUtc share the path built by StatePath.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MelnoRia.Core.Api;

/// <summary>
/// Checks the public melnoria-dist release metadata for the Office panel taskpane.
/// </summary>
public static class DistUpdateChecker
{
    public const string DistReadmeUrl =
        "https://git.vendor.example/vendor/service-melnoria-dist/raw/branch/main/README.md";
    public const string DistSetupUrl =
        "https://git.vendor.example/vendor/service-melnoria-dist/raw/branch/main/MelnoRia-Setup.exe";

    private static readonly Regex ReleaseLine = new(
        @"Aktuelles Release:\s*(\d+\.\d+\.\d+)",
        RegexOptions.CultureInvariant);

    public static bool TryParseCurrentRelease(string? readme, out string version)
    {
        version = "";
        if (string.IsNullOrWhiteSpace(readme))
            return false;
        var m = ReleaseLine.Match(readme);
        if (!m.Success)
            return false;
        version = m.Groups[1].Value;
        return true;
    }

    public static Version ParseVersion(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
            throw new ArgumentException("version is required", nameof(version));
        // Version compares numerically, so "1.10.0" sorts after "1.9.0". Malformed text such as
        // "1.x" makes Version.Parse throw rather than return false.
        return Version.Parse(version.Trim());
    }

    public static int CompareVersions(string left, string right)
    {
        return ParseVersion(left).CompareTo(ParseVersion(right));
    }

    public static bool IsCompatible(string localVersion, string remoteVersion)
    {
        var local = ParseVersion(localVersion);
        var remote = ParseVersion(remoteVersion);
        // Only the major number decides compatibility: 2.9.0 and 2.0.1 match, while 2.9.0 and
        // 3.0.0 do not.
        return local.Major == remote.Major;
    }

    public static bool ShouldOffer(string localVersion, string remoteVersion)
    {
        // Example: local 2.3.1 with remote 2.4.0 gives true. Remote 2.3.1 gives false because it
        // is equal, and remote 3.0.0 gives false because the major number differs.
        return IsCompatible(localVersion, remoteVersion)
               && CompareVersions(remoteVersion, localVersion) > 0;
    }

    /// <summary>Always check when the panel loads.</summary>
    public static bool ShouldCheck(DateTimeOffset lastCheckUtc, DateTimeOffset nowUtc)
    {
        _ = lastCheckUtc;
        _ = nowUtc;
        return true;
    }

    public static string StatePath(string directory) => Path.Combine(directory, "update-check.json");

    public static DateTimeOffset? LoadLastCheckUtc(string directory)
    {
        var path = StatePath(directory);
        if (!File.Exists(path))
            return null;
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        // A missing file reads as never checked (null). A present file without a non-blank string
        // lastCheckUtc throws, and invalid JSON throws from JsonDocument.Parse.
        if (!doc.RootElement.TryGetProperty("lastCheckUtc", out var prop)
            || prop.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(prop.GetString()))
            throw new InvalidOperationException("update-check.json missing lastCheckUtc");
        return DateTimeOffset.Parse(
            prop.GetString()!,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind);
    }

    public static void SaveLastCheckUtc(string directory, DateTimeOffset lastCheckUtc)
    {
        Directory.CreateDirectory(directory);
        // The time is converted to UTC and written in round-trip "o" form, which LoadLastCheckUtc
        // parses back with RoundtripKind. Any earlier file is overwritten.
        var payload = new { lastCheckUtc = lastCheckUtc.ToUniversalTime().ToString("o") };
        var json = JsonSerializer.Serialize(payload);
        File.WriteAllText(StatePath(directory), json);
    }
}
