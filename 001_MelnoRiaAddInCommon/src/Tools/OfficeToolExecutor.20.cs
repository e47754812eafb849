/*
 * Runs one PowerPoint slide tool call against the given presentation, choosing the work by its
 * action: export, list, create, move, update or get. Action and property names are checked before
 * anything else. Export is passed on at once. List, create and move work on the Slides collection.
 * Update and get both first look up one slide by the required index. Create, move and update
 * return a Preview result, without changing the presentation, when the call asks for a preview.
 */
using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// Ausführung der Office-Tools fuer PowerPoint. Die COM-Aufrufe
    /// laufen spaet gebunden ueber <c>dynamic</c> an IDispatch.
    /// </summary>
    public static partial class OfficeToolExecutor
    {

        static OfficeToolExecutionResult _powerpointSlide(OfficeToolCall call, dynamic app, dynamic pres)
        {
            call.RequireAction("get", "list", "update", "create", "move", "export");
            call.ValidateProperties("index", "notes", "hidden", "position", "layoutIndex", "format", "fileId", "slideItem");

            if (call.Action == "export")
            {
                return _powerpointSlideExport(call, app, pres);
            }

            if (call.Action == "list")
            {
                int max = call.MaxResults;
                List<string> lines = new List<string>();
                int count = (int)pres.Slides.Count;
                // The loop stops at the last slide or once max lines are collected, but the header
                // still reports the full count; with 30 slides and max 10 the result is slides=30
                // followed by s1 to s10.
                for (int i = 1; i <= count && lines.Count < max; i++)
                {
                    dynamic sl = pres.Slides.Item(i);
                    string title = _powerpointSlideTitle(sl);
                    bool hidden = false;
                    // Hidden is a COM tri-state where true is -1. A slide whose transition cannot
                    // be read is listed as not hidden.
                    try { hidden = (int)sl.SlideShowTransition.Hidden == -1; } catch { }
                    lines.Add(string.Format("s{0} title={1} hidden={2}", i, _shorten(title, 80), hidden));
                }
                return OfficeToolExecutionResult.Ok("slides=" + count + "\n" + string.Join("\n", lines.ToArray()));
            }

            if (call.Action == "create")
            {
                string position = PlacementContract.RequirePosition(call.GetString("position"), "sequence", true, "end");
                int idx = _powerpointSequenceIndex(pres, call, position, forCreate: true);
                // Without layoutIndex the first custom layout is used. Given values are truncated
                // and raised to at least 1, so 2.7 gives 2 and 0 gives 1.
                int layoutIndex = 1;
                double layout;
                if (call.TryGetDouble("layoutIndex", out layout))
                {
                    layoutIndex = Math.Max(1, (int)layout);
                }

                // Preview returns before the layout is looked up, so an out-of-range layoutIndex
                // only fails on a real run.
                if (call.Preview)
                {
                    return OfficeToolExecutionResult.Preview(
                        string.Format("would create slide at index={0} position={1}", idx, position));
                }

                dynamic lay = pres.SlideMaster.CustomLayouts.Item(layoutIndex);
                dynamic created = pres.Slides.AddSlide(idx, lay);
                // The reported index is read back from the created slide instead of echoing idx.
                int newIdx = (int)created.SlideIndex;
                return OfficeToolExecutionResult.Ok(string.Format("slideCreated index={0} position={1}", newIdx, position));
            }

            if (call.Action == "move")
            {
                int from = call.RequireInt("index");
                string position = PlacementContract.RequirePosition(call.GetString("position"), "sequence", false, null);
                // The source index is passed as movingFrom so that the target is computed for a
                // slide already in the sequence.
                int to = _powerpointSequenceIndex(pres, call, position, forCreate: false, movingFrom: from);
                if (call.Preview)
                {
                    return OfficeToolExecutionResult.Preview(
                        string.Format("would move slide {0} to index={1} position={2}", from, to, position));
                }

                pres.Slides.Item(from).MoveTo(to);
                return OfficeToolExecutionResult.Ok(string.Format("slideMoved from={0} to={1} position={2}", from, to, position));
            }

            // Only get and update reach this point, and both need an existing slide index.
            int sidx = call.RequireInt("index");
            dynamic s = pres.Slides.Item(sidx);
            if (call.Action == "update")
            {
                bool touchedNotes = call.HasProperty("notes");
                bool hidden;
                bool touchedHidden = call.TryGetBool("hidden", out hidden);
                List<KeyValuePair<string, System.Text.Json.JsonElement>> bag = OfficePropertyBag.Read(call, "slideItem", "slide");
                // An update needs at least one of notes, hidden or a non-empty slideItem bag, or
                // an argument error is raised.
                if (!touchedNotes && !touchedHidden && bag.Count == 0)
                {
                    throw new OfficeToolArgumentException("action=update needs notes=, hidden= or slideItem={…}.");
                }

                List<string> changes = new List<string>();
                if (touchedNotes)
                {
                    // Notes given as null are treated as an empty string, both in the summary and
                    // when written.
                    changes.Add("notes=" + _shorten(call.GetString("notes") ?? "", 80));
                }
                if (touchedHidden)
                {
                    changes.Add(string.Format("hidden={0}", hidden));
                }

                if (call.Preview)
                {
                    // In preview the bag is only described. On a real run the changes from
                    // _applyObjectBag are added after notes and hidden have been written.
                    changes.AddRange(OfficePropertyBag.PreviewLines(bag, "slide"));
                    return OfficeToolExecutionResult.Preview(string.Format("would update slide={0}: {1}", sidx, string.Join(", ", changes.ToArray())));
                }

                if (touchedNotes)
                {
                    _powerpointSetNotes(s, call.GetString("notes") ?? "");
                }
                if (touchedHidden)
                {
                    s.SlideShowTransition.Hidden = hidden;
                }

                changes.AddRange(_applyObjectBag(s, call, "slideItem", false));
                return OfficeToolExecutionResult.Ok(string.Format("slideUpdated={0} {1}", sidx, string.Join(" ", changes.ToArray())));
            }

            // For get, the text is cut to 3000 characters and the notes to 1000, so large slides
            // keep the result bounded.
            string notes = _powerpointReadNotes(s);
            return OfficeToolExecutionResult.Ok(
                string.Format(
                    "index={0}\ntitle={1}\ntext={2}\nnotes={3}",
                    sidx,
                    _powerpointSlideTitle(s),
                    _shorten(_powerpointSlideText(s), 3000),
                    _shorten(notes, 1000)));
        }
    }
}
