using System;

namespace MelnoRia.AddIn.Common.Tools;

/// <summary>
/// Which tool calls are destructive writes: the executor turns them into a preview whatever the
/// model's flags say, and only the pane's Bestätigen (tool.applyPreview with its token) runs them.
/// </summary>
internal static class OfficeDestructiveness
{
    /// <summary>
    /// A call is destructive when its action removes something from the document: action=delete
    /// on any resource (tables, comments, shapes, names, sections, folders, attachments …) and
    /// excel_range deleteRows/deleteColumns. Other writes keep what is there (update, create,
    /// apply, clear of rules and filters) and go through the ordinary preview.
    /// </summary>
    public static bool TryRequireConfirm(OfficeToolCall call, out string reason)
    {
        reason = null;
        // The action is lowercased at parse time; the comparison ignores case all the same.
        if (!call.Action.StartsWith("delete", StringComparison.OrdinalIgnoreCase)) return false;
        reason = call.ToolName + " action=" + call.Action + " removes content from the document";
        return true;
    }
}
