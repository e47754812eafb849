/*
 * Turns billing JSON into an immutable snapshot of plan, trial, balance and block status, and
 * recognises billing-related error bodies. Both paths read text through _readString, which returns
 * null alike for absent, non-string and blank properties, so callers never see empty strings.
 * TryParse returns null instead of throwing for blank text or invalid JSON.
 */
using System.Text.Json;

namespace MelnoRia.Core.Api;

/// <summary>
/// Local mirror of MelnoRiaAppState billing fields (for task-pane dialogs only).
/// </summary>
public sealed class EntitlementSnapshot
{
    public bool BillingBlocked { get; init; }
    public string? UpgradeUrl { get; init; }
    public string? PlanKey { get; init; }
    public string? SubscriptionStatus { get; init; }
    public string? TrialEndsAt { get; init; }
    public double? AvailableBalance { get; init; }
    /// <summary>
    /// FromElement sets Currency explicitly with the same fallback, so a missing, non-string or
    /// blank currency still ends up as this value.
    /// </summary>
    public string Currency { get; init; } = "CHF";

    public static EntitlementSnapshot? TryParse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            return FromElement(doc.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static EntitlementSnapshot FromElement(JsonElement root)
    {
        double? balance = null;
        // Only a JSON number sets the balance. A quoted "12.50" or a JSON null leaves it null, not
        // zero.
        if (root.TryGetProperty("availableBalance", out var balEl)
            && balEl.ValueKind == JsonValueKind.Number
            && balEl.TryGetDouble(out var parsed))
            balance = parsed;

        // BillingBlocked is true only for a literal JSON true; the string "true" or a missing
        // field gives false.
        return new EntitlementSnapshot
        {
            BillingBlocked = root.TryGetProperty("billingBlocked", out var block) && block.ValueKind == JsonValueKind.True,
            UpgradeUrl = _readString(root, "upgradeUrl"),
            PlanKey = _readString(root, "planKey"),
            SubscriptionStatus = _readString(root, "subscriptionStatus"),
            TrialEndsAt = _readString(root, "trialEndsAt"),
            AvailableBalance = balance,
            Currency = _readString(root, "currency") ?? "CHF",
        };
    }

    public static bool TryParseBillingBlockedError(string? body, out string message, out string? upgradeUrl)
    {
        // The default message is assigned before any check, so callers receive it even when the
        // method returns false.
        message = "Budget exhausted. Upgrade to continue.";
        upgradeUrl = null;
        if (string.IsNullOrWhiteSpace(body))
            return false;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Bodies may wrap their fields in a detail object, as in
            // {"detail":{"code":"billing_blocked"}}; the fields are then read from inside that
            // object.
            if (root.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.Object)
                root = detail;

            var code = _readString(root, "code");
            upgradeUrl = _readString(root, "upgradeUrl") ?? _readString(root, "subscriptionUiPath");
            var msg = _readString(root, "message");
            // The body is accepted when code is billing_blocked in any letter case, when
            // upgradeUrl or subscriptionUiPath is present, or when code starts with SUBSCRIPTION_
            // in exact case. For example, {"code":"SUBSCRIPTION_X","message":"m"} returns true
            // with message m and upgradeUrl null.
            if (!string.Equals(code, "billing_blocked", StringComparison.OrdinalIgnoreCase)
                && upgradeUrl == null
                && code?.StartsWith("SUBSCRIPTION_", StringComparison.Ordinal) != true)
                return false;
            if (msg != null)
                message = msg;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static string? _readString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var prop) || prop.ValueKind != JsonValueKind.String)
            return null;
        var raw = prop.GetString();
        return string.IsNullOrWhiteSpace(raw) ? null : raw;
    }
}
