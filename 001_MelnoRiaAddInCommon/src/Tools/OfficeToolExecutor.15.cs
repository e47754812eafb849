/*
 * Serves the word_style tool against a Word document reached through late-bound COM objects. It
 * lists the styles in use, describes or searches one style, applies a style to target ranges,
 * creates a style, and updates one or many style definitions. Each action validates its arguments
 * before it reads or writes doc. Paragraph scans are capped by StyleScanParagraphs and skip
 * paragraphs whose range is a deleted revision. Writes honour call.Preview and report what would
 * change without touching the document, and a write that changes nothing is rejected as
 * NO_OP_WRITE.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Text.Json;
using MelnoRia.Core;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        /// <summary>
        /// Branches on call.Action, and "update" is handled by the code after the last branch. doc
        /// and selection are dynamic, so a wrong member name fails only at run time.
        /// </summary>
        private static OfficeToolExecutionResult _wordStyle(OfficeToolCall call, dynamic doc, dynamic selection)
        {
            call.RequireAction("list", "get", "search", "create", "update", "apply");
            call.ValidateProperties("name", "styles", "type", "basedOn", "bold", "italic",
                "underline", "fontName", "fontSize", "fontColor", "clearDirectFormatting",
                "alignment", "spaceBefore", "spaceAfter");

            if (call.Action == "list")
            {
                // Counts paragraphs per style name, ignoring case, so "normal" and "Normal" are
                // counted together.
                var inUse = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                int scanned = 0;
                // Word collections are 1-based. Only paragraphs that are not deleted count toward
                // the StyleScanParagraphs cap.
                for (int i = 1; i <= (int)doc.Paragraphs.Count && scanned < StyleScanParagraphs; i++)
                {
                    dynamic p = doc.Paragraphs[i];
                    if (WordRevisionMap.IsDeleted(p.Range)) continue;
                    scanned++;
                    string name = _paragraphStyleName(p);
                    // For example, three Normal paragraphs end with inUse["Normal"] = 3.
                    inUse[name] = inUse.TryGetValue(name, out int cnt) ? cnt + 1 : 1;
                }

                var lines = new List<string>
                {
                    string.Format("stylesInUse={0} scannedParagraphs={1}", inUse.Count, scanned),
                };
                // Lists the most-used styles first, up to MaxResults, while the header line still
                // counts every distinct style found.
                foreach (var entry in inUse.OrderByDescending(e => e.Value).Take(call.MaxResults))
                {
                    lines.Add(string.Format("{0}: {1} paragraph(s)", entry.Key, entry.Value));
                    // If a style cannot be resolved or described, the error is swallowed, so that
                    // style shows only its paragraph count and the rest of the list still returns.
                    try
                    {
                        dynamic st = _requireStyle(doc, entry.Key);
                        lines.Add("  " + string.Join(" | ", _describeStyle(st)));
                    }
                    catch (Exception) { }
                }
                return OfficeToolExecutionResult.Ok(string.Join("\n", lines));
            }

            if (call.Action == "get")
            {
                dynamic st = _requireStyle(doc, call.RequireString("name"));
                List<string> info = _describeStyle(st);
                return OfficeToolExecutionResult.Ok(string.Join("\n", info));
            }

            if (call.Action == "search")
            {
                string name = call.RequireString("name");
                // Called only so that it throws for an unknown style before any scanning starts.
                _requireStyle(doc, name);
                var hits = new List<string>
                {
                    "style=" + name,
                    "find≈quote | container | style | list | text"
                };
                // Table spans are built once and reused for every matching paragraph line.
                dynamic spans = WordTableSpans.Build(doc);
                int paraCount = (int)doc.Paragraphs.Count;
                int matches = 0;
                int scanned = 0;
                // The loop stops at the first of three limits: the end of the document, MaxResults
                // matches or the scan cap.
                for (int i = 1; i <= paraCount && matches < call.MaxResults && scanned < StyleScanParagraphs; i++)
                {
                    dynamic p = doc.Paragraphs[i];
                    if (WordRevisionMap.IsDeleted(p.Range)) continue;
                    scanned++;
                    if (!string.Equals(_paragraphStyleName(p), name, StringComparison.OrdinalIgnoreCase)) continue;
                    matches++;
                    hits.Add(WordTargets.ParagraphLine(doc, i, spans, TextPreviewChars));
                }
                // A style that exists but is found in no scanned paragraph is reported as a
                // failure, not as an empty success.
                if (matches == 0)
                {
                    return OfficeToolExecutionResult.Fail("Style '" + name + "' is not used in the scanned paragraphs.");
                }
                // The count is known only after the loop, so it goes at index 1, between the
                // "style=" line and the legend line.
                hits.Insert(1, string.Format("matches={0}", matches));
                return OfficeToolExecutionResult.Ok(string.Join("\n", hits));
            }

            if (call.Action == "apply")
            {
                string name = call.RequireString("name");
                // Apply only assigns an existing named style, so any formatting property here is
                // rejected with a pointer to update or to word_format.
                foreach (string look in new[] {
                    "bold", "italic", "underline", "fontName", "fontSize", "fontColor",
                    "alignment", "spaceBefore", "spaceAfter", "basedOn", "type"
                })
                {
                    if (call.HasProperty(look))
                    {
                        throw OfficeToolArgumentException.ForRule("STYLE_FOR_NAMED_LOOK",
                            "word_style action=apply only accepts name. Change the style definition with action=update, or use word_format action=apply for one-off formatting.");
                    }
                }
                _requireStyle(doc, name);
                OfficeToolTarget target = call.RequireTarget("");
                List<object> ranges = _rangeOrCellRanges(doc, selection, call, target);
                // True only when the property is present and its value is true.
                bool clearDirect = call.TryGetBool("clearDirectFormatting", out bool cdf) && cdf;
                string preHint = "styleApplied=" + name + " target=" + target.Describe() +
                                 (clearDirect ? " clearDirectFormatting=true" : "");
                var effects = new List<WriteEcho.Effect>();
                foreach (dynamic rng in ranges)
                {
                    // The before state is read before any write, so the effect compares the old
                    // style with the requested one.
                    string before = WordTargets.StyleName(rng);
                    string beforeText = WordTargets.ReadText(rng);
                    // When the range already has the style, the assignment is skipped, but direct
                    // formatting can still be cleared.
                    bool wasNoOp = string.Equals(before, name, StringComparison.OrdinalIgnoreCase);
                    if (!call.Preview)
                    {
                        if (!wasNoOp)
                            rng.Style = name;
                        if (clearDirect)
                            _clearDirectFormatting(rng, target.ClearDirectSkipsTables);
                    }
                    // An effect is recorded for every range, in preview and for ranges that need
                    // no change, so the report covers the whole target.
                    effects.Add(new WriteEcho.Effect(
                        beforeText, before, name, clearDirect));
                }
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview(WriteEcho.Report(preHint, effects, true));
                // WriteEcho decides from the collected effects whether anything changed; if
                // nothing did, the full report travels in the NO_OP_WRITE error.
                if (WriteEcho.NothingChanged(effects))
                    throw OfficeToolArgumentException.ForRule("NO_OP_WRITE", WriteEcho.Report(preHint, effects, false));
                return OfficeToolExecutionResult.Ok(WriteEcho.Report(preHint, effects, false));
            }

            if (call.Action == "create")
            {
                string name = call.RequireString("name");
                string type = call.GetEnum("type", "paragraph", "paragraph", "character");
                int wdType = type == "character" ? 2 : 1; // wdStyleTypeCharacter / wdStyleTypeParagraph
                // The existence check runs before the preview return, so a preview of a duplicate
                // name fails just as a real create would.
                if (_styleExists(doc, name))
                {
                    throw OfficeToolArgumentException.ForRule("STYLE_FOR_NAMED_LOOK",
                        "Style '" + name + "' already exists. Use action=update — never create Heading 1/2/3, Title or Normal.");
                }
                if (call.Preview) return OfficeToolExecutionResult.Preview("would create " + type + " style '" + name + "'");
                dynamic style;
                try
                {
                    // A COM failure from Styles.Add is rethrown as an argument error that carries
                    // Word's message.
                    style = doc.Styles.Add(name, wdType);
                }
                catch (Exception ex)
                {
                    throw new OfficeToolArgumentException("Could not create style '" + name + "': " + ex.Message +
                        ". Use action=update if it already exists.");
                }
                string basedOn = call.GetString("basedOn");
                // A blank basedOn leaves the new style's base as Word set it. BaseStyle is set
                // before the other properties are applied.
                if (!string.IsNullOrWhiteSpace(basedOn)) style.BaseStyle = basedOn;
                _applyStyleProperties(style, call, type == "character");
                return OfficeToolExecutionResult.Ok("styleCreated=" + name + " type=" + type);
            }

            // Batch form of update: styles=[…] holds one object per style.
            var batch = call.GetObjectArray("styles");
            if (batch.Count > 0)
            {
                // The batch and the single name form cannot be mixed in one call.
                if (call.HasProperty("name"))
                    throw new OfficeToolArgumentException("word_style action=update: pass either name (+ properties) or styles=[…], not both.");
                var done = new List<string>();
                int changedTotal = 0;
                var rejected = new List<string>();
                foreach (JsonElement sj in batch)
                {
                    OfficeToolCall sub = OfficeToolCall.FromStyleUpdateObject(sj);
                    // Each entry is checked against a shorter property list than the outer call,
                    // so type and clearDirectFormatting are not accepted per style.
                    sub.ValidateProperties("name", "basedOn", "bold", "italic", "underline",
                        "fontName", "fontSize", "fontColor", "alignment", "spaceBefore", "spaceAfter");
                    // Only NO_OP_WRITE errors are caught and collected. Any other error ends the
                    // batch, and styles updated before it keep their changes.
                    try
                    {
                        dynamic preview = _updateOneStyle(doc, sub, call.Preview);
                        done.Add(preview.Data);
                        // Each result's Data text is parsed for its changed-property count, and
                        // the counts are summed.
                        changedTotal += _parseChangedCount(preview.Data);
                    }
                    catch (OfficeToolArgumentException e) when (e.Message.StartsWith("NO_OP_WRITE:", StringComparison.Ordinal))
                    {
                        rejected.Add(e.Message);
                    }
                }
                // Fails only when no style changed at all. If some entries were no-ops and others
                // changed, the call succeeds and the rejected messages are not returned.
                if (changedTotal == 0)
                    throw OfficeToolArgumentException.ForRule("NO_OP_WRITE", "every style in styles[] already matches. " + string.Join(" | ", rejected));
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview(string.Format("would update styles changedProps={0}\n", changedTotal) + string.Join("\n", done));
                return OfficeToolExecutionResult.Ok(string.Format("changed={0} stylesUpdated={1}\n", changedTotal, done.Count) + string.Join("\n", done));
            }
            // Single-style update, driven by name and properties on the call itself.
            return _updateOneStyle(doc, call, call.Preview);
        }
    }
}
