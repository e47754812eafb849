/*
 * Two Word tool paths of the Office tool executor. The first finds runs by query text and font or
 * paragraph filters through WordFindByFormat, records each run's text and start before any edit,
 * then deletes or replaces them in the order DeleteOrder returns. Both delete and update build a
 * WriteEcho report, and preview returns that report without touching the document. The second
 * either reports the formatting of each range a target resolves to or hands validated properties
 * to _wordFormatApply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// Executes one <see cref="OfficeToolCall"/> against a live Word or Excel host.
    /// </summary>
    public static partial class OfficeToolExecutor
    {
        /// <summary>Word delete/update by formatting: every run whose text and/or formatting match is
        /// found with <see cref="WordFindByFormat"/>, then deleted or rewritten in the order
        /// <see cref="WordFindByFormat"/> gives. With preview set, only the report is returned.</summary>
        private static OfficeToolExecutionResult _wordContentByFormat(OfficeToolCall call, dynamic doc,
            IReadOnlyList<KeyValuePair<string, JsonElement>> fontFilter,
            IReadOnlyList<KeyValuePair<string, JsonElement>> paragraphFilter)
        {
            // A null query becomes empty, and an empty query falls back to the target's find text,
            // so either source can supply the search.
            string query = call.GetString("query") ?? "";
            if (query.Length == 0 && call.Target.Find.Length > 0)
            {
                query = call.Target.Find;
            }
            string describe = WordFindByFormat.Describe(query, fontFilter, paragraphFilter);
            List<dynamic> found = WordFindByFormat.Matches(doc, query, fontFilter, paragraphFilter, 5000, out int searched);
            // The hit list is replaced by what _liveFindHits returns, and the searched count
            // passed by reference may change with it.
            found = _liveFindHits(found, ref searched);
            // An empty match list is an error rather than a silent success, so a write that would
            // change nothing fails with the NO_OP_WRITE rule.
            if (found.Count == 0)
            {
                throw OfficeToolArgumentException.ForRule("NO_OP_WRITE",
                    "No run matches " + describe + ". Search first, or drop query= to match formatting alone.");
            }
            // Texts and start positions are captured before any edit, so the report shows the
            // original text and DeleteOrder sees offsets from the unmodified document.
            List<string> texts = found.Select(range => (string)WordTargets.ReadText(range)).ToList();
            List<int> starts = new List<int>(found.Count);
            foreach (var range in found)
            {
                starts.Add(Convert.ToInt32(range.Start));
            }
            string head = string.Format("{0} {1} matches={2}", call.Action, describe, searched);
            if (call.Action == "delete")
            {
                var removals = texts.Select(WriteEcho.Effect.Removal).ToList();
                // Preview returns here, after the report is built but before any range is deleted.
                if (call.Preview)
                {
                    return OfficeToolExecutionResult.Preview(WriteEcho.Report(head, removals, true));
                }
                foreach (int index in WordFindByFormat.DeleteOrder(starts))
                {
                    _deleteContent(found[index]);
                }
                return OfficeToolExecutionResult.Ok(WriteEcho.Report(head, removals, false));
            }
            // Any action other than delete reaches this path and is handled as a replacement.
            string newText = call.GetString("text");
            if (string.IsNullOrEmpty(newText))
            {
                throw new OfficeToolArgumentException("text is required for word_content action=update (the replacement for each matching run).");
            }
            var replacements =
                texts.Select(before => WriteEcho.Effect.Text(before, newText)).ToList();
            if (call.Preview)
            {
                return OfficeToolExecutionResult.Preview(WriteEcho.Report(head, replacements, true));
            }
            // Every matched run gets the same newText, applied in the same order used for
            // deletion.
            foreach (int index in WordFindByFormat.DeleteOrder(starts))
            {
                _writeRangeText(found[index], newText, "replace");
            }
            return OfficeToolExecutionResult.Ok(WriteEcho.Report(head, replacements, false));
        }

        /// <summary>Word formatting on a range: <c>action=get</c> reports the formatting of every range the
        /// target resolves to, <c>action=apply</c> sets text formatting (flat properties or the
        /// <c>font</c>/<c>paragraph</c> sub-objects), paragraph alignment and spacing.</summary>
        private static OfficeToolExecutionResult _wordFormat(OfficeToolCall call, dynamic doc, dynamic selection)
        {
            // Only get and apply are accepted, and properties outside this list are refused before
            // any range is read.
            call.RequireAction("get", "apply");
            call.ValidateProperties("bold", "italic", "underline", "fontName", "fontSize", "fontColor",
                "highlight", "shading", "border", "borderColor", "clearDirectFormatting",
                "alignment", "spaceBefore", "spaceAfter", "font", "paragraph");
            if (call.Action == "get")
            {
                OfficeToolTarget target = call.RequireTarget("selection");
                List<dynamic> ranges = _rangeOrCellRanges(doc, selection, call, target);
                var lines = new List<string>
                {
                    string.Format("target={0} matches={1}", target.Describe(), ranges.Count),
                    "(Word toggles: -1=on, 0=off, mixed=not uniform over the range)"
                };
                for (int index = 0; index < ranges.Count; index++)
                {
                    dynamic range = ranges[index];
                    // Each range passes through WordRevisionMap.RejectIfDeleted before its
                    // formatting block is built.
                    WordRevisionMap.RejectIfDeleted(range);
                    // Blocks are numbered only when there are several ranges. For example, three
                    // ranges give blocks 1, 2 and 3, while a single range passes 0.
                    lines.Add(_wordFormatBlock(range, ranges.Count > 1 ? index + 1 : 0));
                }
                return OfficeToolExecutionResult.Ok(string.Join("\n", lines));
            }
            // An apply call with no properties fails here, before _wordFormatApply is reached.
            if (!call.HasAnyProperty())
            {
                throw new OfficeToolArgumentException("action=apply needs at least one property (e.g. bold, highlight, fontSize, shading, clearDirectFormatting, or font={…}/paragraph={…}).");
            }
            return _wordFormatApply(call, doc, selection);
        }
    }
}
