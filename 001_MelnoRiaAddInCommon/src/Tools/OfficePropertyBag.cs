using System.Collections.Generic;
using System.Text.Json;

namespace MelnoRia.AddIn.Common.Tools;

/// <summary>
/// A free-form property bag of a tool call (mail={…}, worksheet={…}, slideItem={…}): read from the
/// call, set on a live object, or described for a preview with the same pairs an apply echoes.
/// </summary>
internal static class OfficePropertyBag
{
    /// <summary>
    /// A missing key yields an empty bag; a present key that is not a JSON object is an error
    /// named by <paramref name="label"/>.
    /// </summary>
    public static List<KeyValuePair<string, JsonElement>> Read(OfficeToolCall call, string key, string label)
    {
        // Checked here because WordFormatFacts.Bag words its error for Word's font and paragraph bags.
        if (call.TryGetProperty(key, out JsonElement element) && element.ValueKind != JsonValueKind.Object)
        {
            throw new OfficeToolArgumentException(
                $"{key} must be an object of {label} properties, e.g. {key}={{\"name\": value}} — got {element.ValueKind}.");
        }

        return WordFormatFacts.Bag(call, key);
    }

    /// <summary>Sets every pair on <paramref name="target"/> in request order; returns the echoes.</summary>
    public static List<string> Apply(object target, List<KeyValuePair<string, JsonElement>> bag, string label)
        => WordFormatFacts.Apply(target, bag, label);

    /// <summary>
    /// The pairs an apply would echo, without a target: the same deny and value checks run, so a
    /// preview refuses what the apply would refuse (except names the live object lacks).
    /// </summary>
    public static List<string> PreviewLines(List<KeyValuePair<string, JsonElement>> bag, string label)
    {
        List<string> lines = new List<string>();
        foreach (KeyValuePair<string, JsonElement> entry in bag)
        {
            ComMembers.RejectIfDenied(entry.Key, label);
            lines.AddRange(ComMembers.Echoes(entry.Key, entry.Value, label));
        }

        return lines;
    }
}
