/*
 * Supports the word_table tool with three kinds of helper. A summary pass walks every cell of a
 * table, tallies each cell's style name and list label into case-insensitive counters, and renders
 * each tally as "name (count)" pairs, largest count first. Two resolvers turn a call into a table
 * target, preferring a numeric index and otherwise falling back to a reference from the call. The
 * last check fails calls that still use retired properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        /// <summary>
        /// Named styles and bullet/number lists of the table's cells, each with
        /// its count, most frequent first.
        /// </summary>
        private static List<string> _cellFormatSummary(dynamic table)
        {
            // Case-insensitive keys, so "Heading 1" and "heading 1" share one count.
            var styles = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var lists = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (dynamic cell in table.Range.Cells)
            {
                _count(styles, WordTargets.StyleName(cell.Range));
                _count(lists, WordTargets.ListLabel(cell.Range));
            }
            return new List<string> { "cellStyles: " + _describeCounts(styles), "cellLists: " + _describeCounts(lists) };
        }


        private static void _count(Dictionary<string, int> counts, string key)
        {
            int n;
            // The first sighting of a key stores 1, and later ones add 1 to the stored value.
            counts[key] = counts.TryGetValue(key, out n) ? n + 1 : 1;
        }


        private static string _describeCounts(Dictionary<string, int> counts)
        {
            var parts = new List<string>();
            // Dominant first.
            foreach (var e in counts.OrderByDescending(e => e.Value))
                parts.Add(string.Format("{0} ({1})", e.Key, e.Value));
            // With nothing counted this is an empty string, so the summary line is just its
            // "cellStyles: " or "cellLists: " prefix.
            return string.Join(", ", parts);
        }


        /// <summary>Resolve a required word_table target: the list index, or a quoted reference found by list/read (which decorates every table quote).</summary>
        private static OfficeToolTarget _requireTableTarget(OfficeToolCall call)
        {
            double raw;
            if (call.TryGetDouble("index", out raw))
            {
                // The cast truncates toward zero, so index=2.9 selects table 2, while index=0.5
                // becomes 0 and is rejected below.
                var snap = (int)raw;
                if (snap < 1)
                    throw OfficeToolArgumentException.ForRule("REF_FROM_READ", "index must be >= 1 (from word_table action=list).");
                return OfficeToolTarget.FromTableIndex(snap, 0, 0);
            }
            var target = call.RequireTarget();
            // Only targets of kind "t" or "find" pass here, and any other kind from the call is
            // refused with its raw text in the message.
            if (target.Kind != "t" && target.Kind != "find")
                throw OfficeToolArgumentException.ForRule("REF_FROM_READ", "word_table action=" + call.Action + " needs index=N, in=\"header quote\" or in=\"table N\" from action=list (or find= inside the table), not '" + target.Raw + "'.");
            return target;
        }


        /// <summary>Table by its list index, otherwise the required write target.</summary>
        private static OfficeToolTarget _tableTargetOrSelection(OfficeToolCall call)
        {
            double raw;
            if (call.TryGetDouble("index", out raw))
            {
                var snap = (int)raw;
                if (snap < 1)
                    throw OfficeToolArgumentException.ForRule("REF_FROM_READ", "index must be >= 1 (from word_table action=list).");
                return OfficeToolTarget.FromTableIndex(snap, 0, 0);
            }
            // Unlike _requireTableTarget, this fallback target's kind is not checked.
            return call.RequireWriteTarget();
        }


        /// <summary>
        /// Rejects the removed table properties fromParagraph, toParagraph,
        /// replaceTable and convertFromText.
        /// </summary>
        private static void _rejectRemovedTableProperties(OfficeToolCall call)
        {
            // Fields are checked in this order, so a call with several of them reports only the
            // first one found.
            foreach (var field in new[] { "fromParagraph", "toParagraph", "replaceTable", "convertFromText" })
            {
                if (call.HasProperty(field))
                    throw OfficeToolArgumentException.ForRule(
                        "REF_FROM_READ",
                        field + " no longer exists. Say what to replace with find=/findEnd= (paragraph span) or in= (table). rows carries the data you structured.");
            }
        }
    }
}
