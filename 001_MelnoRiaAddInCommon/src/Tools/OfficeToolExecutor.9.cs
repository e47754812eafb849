/*
 * Runs the Word content tool. It checks the action and allowed properties, sends export and search
 * to their own handlers, and sends delete or update calls that carry font or paragraph criteria to
 * a format-matching path. Otherwise it resolves target ranges and reads, deletes or writes their
 * text. Each delete and write snapshots the current text first, so the WriteEcho report can show
 * what changed. Preview calls build the same report and return before the document is modified.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using MelnoRia.Core.Diff;

namespace MelnoRia.AddIn.Common.Tools {
    public static partial class OfficeToolExecutor {
        private static OfficeToolExecutionResult _wordContent(OfficeToolCall call, dynamic doc, dynamic selection) {
            call.RequireAction("get", "search", "create", "update", "delete", "export");
            call.ValidateProperties("text", "query", "position", "font", "paragraph", "fileId", "format");
            if (call.Action == "export") {
                return _wordContentExport(call, doc, selection);
            }
            if (call.Action == "search") {
                return _wordContentSearch(call, doc);
            }
            var font = WordFormatFacts.Bag(call, "font");
            var paragraphFormat = WordFormatFacts.Bag(call, "paragraph");
            // The format path is taken only for delete or update with at least one font or
            // paragraph property; get and create ignore these bags here.
            if ((call.Action == "delete" || call.Action == "update") && (font.Count > 0 || paragraphFormat.Count > 0)) {
                return _wordContentByFormat(call, doc, font, paragraphFormat);
            }
            if (call.Action == "get") {
                // Get falls back to the whole target. The whole-document text is read through the
                // revision map rather than from a single range.
                var target = call.RequireTarget("whole");
                if (target.Kind == "whole") {
                    var revisions = WordRevisionMap.Read(doc);
                    string wholeText = (string)WordTargets.ReadLiveText(doc, revisions);
                    // For a document holding "hello" the result is "target=whole", "length=5" and
                    // then "hello", one per line.
                    return OfficeToolExecutionResult.Ok(string.Format("target=whole\nlength={0}\n{1}", wholeText.Length, wholeText));
                }
                var ranges = (List<dynamic>)_contentRanges(doc, selection, call, target);
                var output = new List<string> { "target=" + target.Describe() };
                foreach (var range in ranges) {
                    WordRevisionMap.RejectIfDeleted(range);
                    string rangeText = (string)WordTargets.ReadText(range);
                    output.Add(string.Format("length={0}", rangeText.Length));
                    output.Add(rangeText);
                }
                return OfficeToolExecutionResult.Ok(string.Join("\n", output));
            }
            if (call.Action == "delete") {
                var target = call.RequireTarget("");
                var ranges = (List<dynamic>)_contentRanges(doc, selection, call, target);
                // Removal effects are captured before anything is deleted, so the report can still
                // quote the removed text and preview can return before _deleteContent runs.
                var effects = new List<WriteEcho.Effect>();
                foreach (var range in ranges) {
                    WordRevisionMap.RejectIfDeleted(range);
                    effects.Add(WriteEcho.Effect.Removal((string)WordTargets.ReadText(range)));
                }
                var deletedLabel = "deleted target=" + target.Describe();
                if (call.Preview) {
                    return OfficeToolExecutionResult.Preview(WriteEcho.Report(deletedLabel, effects, true));
                }
                foreach (var range in ranges) {
                    _deleteContent(range);
                }
                return OfficeToolExecutionResult.Ok(WriteEcho.Report(deletedLabel, effects, false));
            }
            // A create with an inbound file inserts that file only when no text is given; supplied
            // text takes precedence.
            if (call.Action == "create" && OfficeFileExport.HasInbound(call) && string.IsNullOrEmpty(call.GetString("text"))) {
                return _wordContentInsertFile(call, doc, selection);
            }
            string newText = call.GetString("text");
            if (string.IsNullOrEmpty(newText)) {
                throw new OfficeToolArgumentException("text is required for " + call.ToolName + " action=" + call.Action + ".");
            }
            _rejectMarkdownTableText(newText);
            // Start and end name a place in the document rather than a target, so those ranges
            // come from WordTargets.ResolvePlace.
            string position = call.GetEnum("position", "replace", "before", "after", "replace", "start", "end");
            bool extremity = (position == "start" || position == "end");
            OfficeToolTarget targetRef;
            List<dynamic> writeRanges;
            if (extremity) {
                writeRanges = (List<dynamic>)WordTargets.ResolvePlace(doc, selection, call, call.ToolName);
                // With no explicit target, a start or end write is echoed as whole.
                targetRef = call.Target.IsPresent ? call.Target : OfficeToolTarget.ParseRef("whole");
            } else {
                targetRef = call.RequireTarget("");
                writeRanges = (List<dynamic>)_contentRanges(doc, selection, call, targetRef);
            }
            // NO_OP_WRITE is raised only when every range already matches exactly. If one of three
            // ranges differs, all three are rewritten.
            if (call.Action == "update" && position == "replace") {
                int noOpRanges = 0;
                foreach (var range in writeRanges) {
                    if (string.Equals(WordTargets.ReadText(range), newText, StringComparison.Ordinal)) {
                        noOpRanges++;
                    }
                }
                if (noOpRanges == writeRanges.Count) {
                    throw OfficeToolArgumentException.ForRule("NO_OP_WRITE", "text already equals the requested value at " + targetRef.Describe() + ". " + string.Format("current length={0}", newText.Length));
                }
            }
            // Snapshots must be taken before writing. For replacements, effectFor later rereads
            // each range to pair the old text with the written result.
            var beforeTexts = writeRanges.Select(range => (string)WordTargets.ReadText(range)).ToList();
            string placeEcho = extremity ? WordTargets.PlaceLabel(call, "") : targetRef.Describe();
            string label = call.Action + " target=" + placeEcho + " position=" + position;
            // Every position except a plain replace is reported as an insertion. For example, 12
            // chars with position=after is echoed as "12 chars after" against the range's old
            // text.
            bool asInsertion = position != "replace" || extremity;
            Func<int, WriteEcho.Effect> effectFor = asInsertion
                ? (Func<int, WriteEcho.Effect>)delegate(int i) { return WriteEcho.Effect.Insertion(extremity ? placeEcho : beforeTexts[i], string.Format("{0} chars {1}", newText.Length, position)); }
                : delegate(int i) { return WriteEcho.Effect.Text(beforeTexts[i], WordTargets.ReadText(writeRanges[i])); };
            if (call.Preview) {
                var previewEffects = Enumerable.Range(0, writeRanges.Count).Select(delegate(int i) {
                    // Preview pairs the old text with the requested text, because nothing has been
                    // written that could be reread.
                    if (!asInsertion) return WriteEcho.Effect.Text(beforeTexts[i], newText);
                    return WriteEcho.Effect.Insertion(extremity ? placeEcho : beforeTexts[i], string.Format("{0} chars {1}", newText.Length, position));
                }).ToList();
                return OfficeToolExecutionResult.Preview(WriteEcho.Report(label, previewEffects, true));
            }
            // A single paragraph replacement without a span is written only when TextDiff finds at
            // least one non-equal line between the current and new text.
            bool graphicCaptionPair = call.Action == "update" && position == "replace"
                && targetRef.Kind == "p" && !targetRef.IsSpan && writeRanges.Count == 1;
            if (graphicCaptionPair) {
                var target = writeRanges[0];
                WordRevisionMap.RejectIfDeleted(target);
                string current = (string)WordTargets.ReadText(target);
                if (TextDiff.DiffLines(current, newText).Any(delegate(TextDiff.Op o) { return o.Kind != TextDiff.OpKind.Equal; })) {
                    _writeRangeText(target, newText, position);
                }
            } else {
                foreach (var target in writeRanges) {
                    // Start and end places skip the deleted-revision check that target ranges get.
                    if (!(position == "start" || position == "end")) {
                        WordRevisionMap.RejectIfDeleted(target);
                    }
                    _writeRangeText(target, newText, position);
                }
            }
            // The effects are built after all writes so replacement echoes read the updated range
            // text.
            var writeEffects = Enumerable.Range(0, writeRanges.Count).Select(delegate(int i) {
                return effectFor(i);
            }).ToList();
            return OfficeToolExecutionResult.Ok(WriteEcho.Report(label, writeEffects, false));
        }
    }
}
