/*
 * Updates one existing Word style from a tool call and reports which properties changed. It first
 * requires at least one settable property, then snapshots the style and compares the request
 * against it to reject no-op writes. In preview mode it returns the intended changes without
 * touching the document; otherwise it applies them, snapshots again and reports the diff.
 */
using System;
using MelnoRia.Core;
using Microsoft.CSharp.RuntimeBinder;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        // ---- Paragraph styles (Word only) --------------------------------


        // Update one existing style — font, size, color, bold,
        // italic, underline, alignment, spacing, basedOn-to-existing.
        private static OfficeToolExecutionResult _updateOneStyle(dynamic doc, OfficeToolCall call, bool preview)
        {
            var name = call.RequireString("name");
            // Counts which of the ten recognised property keys the call carries, since a call with
            // only a name has nothing to update.
            var provided = 0;
            foreach (var k in new[] { "basedOn", "bold", "italic", "underline",
                                      "fontName", "fontSize", "fontColor",
                                      "alignment", "spaceBefore", "spaceAfter" })
            {
                if (call.HasProperty(k)) provided++;
            }
            if (provided == 0)
            {
                throw new OfficeToolArgumentException(
                    "action=update needs at least one property besides name (fontName, fontSize, fontColor, " +
                    "bold, alignment, spaceBefore, spaceAfter, …).");
            }

            dynamic style = _requireStyle(doc, name);
            // Word reports style type 2 for character styles, and this flag is handed on to
            // _applyStyleProperties.
            var isCharacterStyle = Convert.ToInt32(style.Type) == 2;
            // This snapshot is taken before any write and serves both the intended-change check
            // and the later diff.
            var before = _stylePropertyMap(style);
            var preChanges = _intendedStyleChanges(before, call);

            if (preChanges.Count == 0)
            {
                throw OfficeToolArgumentException.ForRule("NO_OP_WRITE",
                    "style '" + name + "' already has the requested values. " +
                    string.Join(" | ", _describeStyle(style)));
            }

            if (preview)
            {
                return OfficeToolExecutionResult.Preview(
                    "changed=" + preChanges.Count + " would update style '" + name + "'\n" +
                    string.Join("\n", _changeLines(preChanges)));
            }

            var basedOn = call.GetString("basedOn");
            if (!string.IsNullOrWhiteSpace(basedOn)) style.BaseStyle = basedOn;
            _applyStyleProperties(style, call, isCharacterStyle);

            // The count here comes from the style as stored after the write, so it can differ from
            // the preview's predicted count.
            var post = _diffPropertyMaps(before, _stylePropertyMap(style));
            // The update went through, but every requested value matched
            // what the style already had, so nothing actually changed.
            if (post.Count == 0)
            {
                throw OfficeToolArgumentException.ForRule("NO_OP_WRITE",
                    "style '" + name + "' already has the requested values. " +
                    string.Join(" | ", _describeStyle(style)));
            }

            return OfficeToolExecutionResult.Ok(
                "changed=" + post.Count + " styleUpdated=" + name + "\n" +
                string.Join("\n", _changeLines(post)));
        }
    }
}
