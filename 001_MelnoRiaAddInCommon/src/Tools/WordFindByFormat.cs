using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace MelnoRia.AddIn.Common.Tools
{
    // Format-based Find: a text query plus a font/paragraph-formatting filter become
    // one Find loop over the document content, with every match's range captured here.
    //
    // Everything COM-side goes through dynamic dispatch rather than the interop assembly.
    internal static class WordFindByFormat
    {
        public const int MaxRounds = 5000;
        private const int FindStop = 0;

        public static string Describe(string query, IReadOnlyList<KeyValuePair<string, JsonElement>> fontFilter, IReadOnlyList<KeyValuePair<string, JsonElement>> paragraphFilter)
        {
            var parts = new List<string>();
            // An empty query is left out, so a search by formatting alone is described only by its
            // filters.
            if (query.Length > 0) parts.Add("query=" + query);
            parts.AddRange(fontFilter.Select(pair => string.Format("font.{0}={1}", pair.Key, pair.Value)));
            parts.AddRange(paragraphFilter.Select(pair => string.Format("paragraph.{0}={1}", pair.Key, pair.Value)));
            return string.Join(" ", parts);
        }

        public static string EmptyResult(string described)
        {
            return described + "\nmatches=0\nNo match. Drop query= to search by formatting alone, or use a stem that actually appears in a matching run.";
        }

        // Reverse document order, as a permutation of indices into an ascending Start
        // list -- deleting one match's text only shifts the ones at higher positions,
        // so every deletion is independent of which other deletions have already run.
        public static List<int> DeleteOrder(IReadOnlyList<int> starts)
        {
            // Ties on Start fall back to the higher index first, so equal starts still come out in
            // a fixed, total order.
            return Enumerable.Range(0, starts.Count).OrderByDescending(i => starts[i]).ThenByDescending(i => i).ToList();
        }

        // Every match's range. Stops as soon as a round's End isn't strictly past
        // the previous one, or the Find runs out, so a single match costs one
        // round -- not MaxRounds. Capped at 5000.
        public static List<object> Matches(dynamic doc, string query, IReadOnlyList<KeyValuePair<string, JsonElement>> fontFilter, IReadOnlyList<KeyValuePair<string, JsonElement>> paragraphFilter, int maxResults, out int totalMatches)
        {
            bool hasFilter = fontFilter.Count > 0 || paragraphFilter.Count > 0;
            dynamic content = doc.Content;
            dynamic find = content.Find;
            find.ClearFormatting();
            find.Text = query;
            find.Forward = true;
            // FindStop keeps Find from wrapping back to the start, which would make it return
            // earlier matches again.
            find.Wrap = FindStop;
            find.MatchWildcards = false;
            // Format is on only when a filter exists, so a plain text search ignores any
            // formatting left on Find.
            find.Format = hasFilter;
            foreach (var pair in fontFilter) ComMembers.Set(find.Font, pair.Key, pair.Value, "font");
            foreach (var pair in paragraphFilter) ComMembers.Set(find.ParagraphFormat, pair.Key, pair.Value, "paragraph");

            var ranges = new List<object>();
            int previousEnd = -1;
            totalMatches = 0;
            for (int round = 0; round < MaxRounds; round++)
            {
                if (!Convert.ToBoolean(find.Execute())) break;
                int end = Convert.ToInt32(content.End);
                // Execute moves content onto the match it found, so End is that match's end; an
                // End that does not advance means Find is repeating itself, and the loop ends
                // instead of spinning to MaxRounds.
                if (end <= previousEnd) break;
                previousEnd = end;
                totalMatches++;
                // Duplicate takes a copy, because content is moved again by the next Execute;
                // matches past maxResults still count toward totalMatches.
                if (ranges.Count < maxResults) ranges.Add(content.Duplicate);
            }
            return ranges;
        }
    }
}
