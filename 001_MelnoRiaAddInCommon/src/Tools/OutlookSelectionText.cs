using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools;

/// <summary>
/// One selected Outlook item, already marshalled off the Outlook object model.
/// </summary>
public sealed class OutlookSelectionRow
{
    public string ItemType { get; set; } = "mail";
    public string From { get; set; } = "";
    public string Subject { get; set; } = "";
    public string EntryId { get; set; } = "";
    /// <summary>Plain body. Full text — the formatter caps.</summary>
    public string? Body { get; set; }
}

/// <summary>Pure rendering of an Outlook selection into the context line. No COM.</summary>
public static class OutlookSelectionText
{
    public const int MaxItems = 25;

    /// <summary>Body cap when exactly one item is selected.</summary>
    public const int SingleOtherBodyChars = 2_000;

    /// <summary>Per-item snippet cap when several items are selected.</summary>
    public const int MultiSnippetChars = 240;

    /// <summary>
    /// <paramref name="totalCount"/> is the true selection size when MaxItems
    /// capped the marshal: the count line reports it, the overflow tail
    /// subtracts the rows actually returned.
    /// </summary>
    public static string Format(IReadOnlyList<OutlookSelectionRow> rows, string openEntryId, int? totalCount = null)
    {
        var count = totalCount ?? rows.Count;
        if (count < 1 || rows.Count == 0) return "";

        // Rows past MaxItems are never rendered, even when the caller supplies more.
        var returned = Math.Min(rows.Count, MaxItems);
        // The true total picks the cap, so one returned row out of a larger selection still gets
        // the short snippet.
        var bodyMax = count == 1 ? SingleOtherBodyChars : MultiSnippetChars;
        var lines = new List<string> { $"count={count}" };
        for (var i = 0; i < returned; i++)
        {
            var row = rows[i];
            // An empty EntryId never counts as the open item. The open item's body is left out.
            var isOpen = row.EntryId.Length > 0 && row.EntryId == openEntryId;
            var openTag = isOpen ? " (this is also the Open item)" : "";
            var fromFrag = string.IsNullOrEmpty(row.From) ? "" : $" from={row.From}";
            lines.Add($"#{i + 1} type={row.ItemType}{fromFrag} subject={row.Subject}{openTag}");
            if (!isOpen && !string.IsNullOrWhiteSpace(row.Body))
                lines.Add(OutlookMailQuery.Snippet(row.Body!, bodyMax));
        }
        // Example: totalCount 40 with 25 rows returned adds "… +15 more".
        if (count > returned)
            lines.Add($"… +{count - returned} more");

        return string.Join("\n", lines);
    }
}
