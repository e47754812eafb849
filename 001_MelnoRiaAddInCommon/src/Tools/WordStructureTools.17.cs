/*
 * Handles footnote or endnote requests on a Word document through late-bound COM objects. It picks
 * the endnote or footnote collection and works out which notes are still live under tracked
 * deletions, then lists, reads, creates, renumbers, deletes or rewrites notes. List and get report
 * the live notes plus a count of revision-deleted ones. Create inserts one note per range returned
 * by _insertRanges, via _insertEach. Delete and update pick a live note and check its reference
 * against tracked deletions, and in preview mode they return before changing anything.
 */
using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        private static OfficeToolExecutionResult _footnote(OfficeToolCall call, dynamic doc, dynamic selection)
        {
            call.RequireAction("list", "get", "create", "update", "delete", "apply");
            call.ValidateProperties("text", "asEndnote", "numberStyle", "startingNumber", "position");

            // asEndnote selects endnotes only when it is present and true; if it is absent or
            // false, footnotes are used.
            bool asEnd = call.TryGetBool("asEndnote", out bool endnoteFlag) && endnoteFlag;
            dynamic collection = asEnd ? doc.Endnotes : doc.Footnotes;
            WordRevisionMap revisionMap = WordRevisionMap.Read(doc);
            int footnoteCount = Convert.ToInt32(collection.Count);
            // liveIndices holds the collection indexes whose reference is not deleted under the
            // revision map, and every later lookup goes through it.
            var liveIndices = WordTargets.LiveIndexes(
                footnoteCount,
                i => collection.Item(i).Reference,
                revisionMap);
            Func<int, string> noteText = i =>
                (string)WordTargets.ReadText(collection.Item(i).Range);

            switch (call.Action)
            {
                case "list":
                case "get":
                    // The gap between the raw count and the live indexes is the number of notes
                    // removed by tracked changes; for example, 5 notes with 2 deleted gives
                    // footnotes=3 and revisionDeletedNotes=2.
                    int revisionDeletedCount = (int)collection.Count - liveIndices.Count;
                    string typeKeyword = asEnd ? "endnotes" : "footnotes";

                    if (liveIndices.Count == 0)
                    {
                        // With no live notes, this fails only when no notes are revision-deleted
                        // either; otherwise it succeeds, reporting zero live notes and the deleted
                        // count.
                        return revisionDeletedCount <= 0
                            ? OfficeToolExecutionResult.Fail(asEnd ? "No endnotes." : "No footnotes.")
                            : OfficeToolExecutionResult.Ok(
                                $"{typeKeyword}=0\nrevisionDeletedNotes={revisionDeletedCount} " +
                                "(Track Changes deletion — hidden in Final view, not live.)");
                    }

                    var lines = new List<string> { $"{typeKeyword}={liveIndices.Count}" };

                    if (revisionDeletedCount > 0)
                    {
                        lines.Add($"revisionDeletedNotes={revisionDeletedCount} " +
                            "(Track Changes deletion — hidden in Final view, not live.)");
                    }

                    if (call.Action == "get")
                    {
                        int noteIndexForGet = _resolveLiveOm(call, liveIndices, noteText, "note");
                        lines.Add(WordTargets.FindLine(noteText(noteIndexForGet), _shorten(noteText(noteIndexForGet))));
                        return OfficeToolExecutionResult.Ok(string.Join("\n", lines));
                    }

                    // List output is capped at call.MaxResults and takes the first live notes in
                    // collection order.
                    int listCount = Math.Min(liveIndices.Count, call.MaxResults);

                    for (int listIdx = 0; listIdx < listCount; listIdx++)
                    {
                        int currentIndex = liveIndices[listIdx];
                        lines.Add(WordTargets.FindLine(noteText(currentIndex), _shorten(noteText(currentIndex))));
                    }

                    return OfficeToolExecutionResult.Ok(string.Join("\n", lines));

                case "apply":
                    if (call.TryGetDouble("startingNumber", out double startingNumberValue))
                    {
                        // startingNumber is read as a double and cast to int, so 3.7 becomes 3;
                        // without it, apply still reports success and changes nothing.
                        collection.StartingNumber = (int)startingNumberValue;
                    }

                    return OfficeToolExecutionResult.Ok("footnoteSettingsApplied");

                case "create":
                    {
                        string noteText2 = call.RequireString("text"),
                            noteKind = asEnd ? "endnote" : "footnote";
                        List<dynamic> ranges = _insertRanges(doc, selection, call);

                        // Every target range gets a note with the same text, and Type.Missing is
                        // passed for the reference argument.
                        return _insertEach(
                            call,
                            ranges,
                            noteKind + "Created",
                            noteKind,
                            call.Preview,
                            range => collection.Add(range, Type.Missing, noteText2));
                    }
            }

            // Only delete and update reach this point, because every other allowed action returns
            // inside the switch.
            int targetNoteIndex = _resolveLiveOm(call, liveIndices, noteText, "note");

            dynamic note = collection.Item(targetNoteIndex);
            // RejectIfDeleted is called on the note's reference mark before any change is made.
            WordRevisionMap.RejectIfDeleted(note.Reference);

            if (call.Action == "delete")
            {
                if (call.Preview)
                {
                    return OfficeToolExecutionResult.Preview($"would delete note #{targetNoteIndex}");
                }

                // Both the note and its reference mark are passed to _deleteObject.
                _deleteObject(note, note.Reference);
                return OfficeToolExecutionResult.Ok($"noteDeleted #{targetNoteIndex}");
            }

            // The text is required before the preview check, so a call without text fails even in
            // preview mode.
            string replacement = call.RequireString("text");

            if (call.Preview)
            {
                return OfficeToolExecutionResult.Preview($"would update note #{targetNoteIndex}");
            }

            _setRangeTextKeepMark(note.Range, replacement);
            return OfficeToolExecutionResult.Ok($"noteUpdated #{targetNoteIndex}");
        }
    }
}
