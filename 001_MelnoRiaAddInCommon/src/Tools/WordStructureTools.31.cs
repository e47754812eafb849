using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        // 1-based position of the table in the live doc.Tables collection,
        // matched by range start; 0 when the table is not found.
        private static int _tableIndex(dynamic doc, dynamic table)
        {
            int index = 1;
            // Count is re-read on every pass; with no tables the loop never runs and 0 is
            // returned.
            while (index <= (int)doc.Tables.Count)
            {
                // Tables are compared by range start, so the probe must be re-read from the live
                // collection on each pass rather than compared by reference.
                if (doc.Tables.Item(index).Range.Start == table.Range.Start) return index;
                index++;
            }
            return 0;
        }

        // Picks one of the live items by the call's target; Track-Changes
        // deletions are not part of the list, so an empty list raises
        // 'REVISION_DELETED'.
        private static int _resolveLiveOm(OfficeToolCall call, IReadOnlyList<int> liveOm, Func<int, string> textOfOm, string label)
        {
            if (liveOm.Count == 0)
                throw OfficeToolArgumentException.ForRule(
                    "REVISION_DELETED", "No live " + label + " in the document. Track-Changes deletions are omitted from list.");
            // ResolveByFind returns a 1-based position, hence the minus one when mapping back into
            // liveOm.
            int position = WordTargets.ResolveByFind(call.Target, liveOm.Count, index => textOfOm(liveOm[index - 1]), _label(call), label);
            return liveOm[position - 1];
        }

        /// <summary>
        /// Deletes the object, then accepts the tracked deletions within a
        /// duplicate of its range taken beforehand.
        /// </summary>
        private static void _deleteObject(dynamic obj, dynamic range)
        {
            // The duplicate must be taken before Delete, because afterwards the object and its
            // range no longer describe the deleted span.
            dynamic duplicate = range.Duplicate;
            obj.Delete();
            WordRevisionMap.AcceptDeletes(duplicate);
        }

        // ConvertToText(separator), then the same acceptance of tracked
        // deletions as _deleteObject on a duplicate of the table's range.
        private static void _convertTableToText(dynamic table, int separator)
        {
            // Taken before conversion, since ConvertToText replaces the table and its range.
            dynamic duplicate = table.Range.Duplicate;
            table.ConvertToText(separator);
            WordRevisionMap.AcceptDeletes(duplicate);
        }

        private static List<object> _insertRanges(dynamic doc, dynamic selection, OfficeToolCall call)
        {
            return WordTargets.ResolvePlace(doc, selection, call, _label(call));
        }

        // Single insert position: expect=all is refused, otherwise the first
        // resolved range is used.
        private static object _singleInsertRange(dynamic doc, dynamic selection, OfficeToolCall call, string what)
        {
            if (call.Target.ExpectsAll)
                throw new OfficeToolArgumentException("expect=all is not available here: " + what + ". Address one target (find= with occurrence=, or position=start|end).");
            // Index 0 assumes ResolvePlace returns at least one range for a single target.
            return _insertRanges(doc, selection, call)[0];
        }
    }
}
