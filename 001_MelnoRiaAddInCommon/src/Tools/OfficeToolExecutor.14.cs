/*
 * Applies a tool call's Word formatting to each target range. It first records each range's text
 * and current format and checks it for deleted revisions. In preview mode it builds the intended
 * changes from those snapshots and writes nothing. Otherwise it formats every range, reads each
 * one back, and reports the before/after differences. A write that changes nothing is raised as an
 * error.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _wordFormatApply(OfficeToolCall call, dynamic doc, dynamic selection)
        {
            var target = call.RequireTarget();
            List<dynamic> ranges = _rangeOrCellRanges(doc, selection, call, target);
            var fontBag = WordFormatFacts.Bag(call, "font");
            var paragraphBag = WordFormatFacts.Bag(call, "paragraph");
            // Text is quoted before any change, so every report shows the range's original
            // wording.
            var quotes = ranges.Select(r => (string)WordTargets.ReadText(r)).ToList();
            var beforeSnapshots = new List<Dictionary<string, string>>();
            foreach (var r in ranges)
            {
                // This check runs on every range before any write, so if it throws, the document
                // is left unchanged.
                WordRevisionMap.RejectIfDeleted(r);
                beforeSnapshots.Add(_describeRangeFormat(r, fontBag, paragraphBag));
            }
            var clearDirect = call.TryGetBool("clearDirectFormatting", out var clearVal) && clearVal;
            var head = "formatted target=" + target.Describe() + (clearDirect ? " clearDirectFormatting=true" : "");
            if (call.Preview)
            {
                var previewEffects = Enumerable.Range(0, ranges.Count).Select(i =>
                {
                    // Intended changes come only from the snapshot and the call's arguments, so
                    // the preview report never reads the document after a change.
                    var intended = _intendedStyleChanges(beforeSnapshots[i], call);
                    intended.AddRange(_intendedBagChanges(beforeSnapshots[i], fontBag, "font"));
                    intended.AddRange(_intendedBagChanges(beforeSnapshots[i], paragraphBag, "paragraph"));
                    var (before, after) = _echoSides(intended);
                    return new WriteEcho.Effect(quotes[i], before, after, clearDirect);
                }).ToList();
                return OfficeToolExecutionResult.Preview(WriteEcho.Report(head, previewEffects, preview: true));
            }
            foreach (var r in ranges)
            {
                // Direct formatting is cleared first, so it cannot wipe the explicit settings that
                // follow.
                if (clearDirect) _clearDirectFormatting(r, target.ClearDirectSkipsTables);
                _applyCharacterFormatting(r, call);
                _applyParagraphFormatting(r.ParagraphFormat, call);
                _applyShading(r, call);
                _applyBorder(r, call);
                // The font and paragraph bags are applied last, so any property they share with
                // the earlier settings keeps the bag's value.
                WordFormatFacts.Apply(r.Font, fontBag, "font");
                WordFormatFacts.Apply(r.ParagraphFormat, paragraphBag, "paragraph");
            }
            var effects = new List<WriteEcho.Effect>();
            for (var i = 0; i < ranges.Count; i++)
            {
                Dictionary<string, string> after = _describeRangeFormat(ranges[i], fontBag, paragraphBag);
                // The range is re-read after the writes, so the report reflects what Word actually
                // kept.
                var (before, afterSide) = _echoSides(_diffPropertyMaps(beforeSnapshots[i], after));
                effects.Add(new WriteEcho.Effect(quotes[i], before, afterSide, clearDirect));
            }
            // A call whose report shows no change fails under the NO_OP_WRITE rule instead of
            // returning Ok, and the report still goes with it.
            if (WriteEcho.NothingChanged(effects))
                throw OfficeToolArgumentException.ForRule("NO_OP_WRITE", WriteEcho.Report(head, effects, preview: false));
            return OfficeToolExecutionResult.Ok(WriteEcho.Report(head, effects, preview: false));
        }
    }
}
