/*
 * Builds a text report of the Word ranges that match a font and paragraph format filter.
 * WordFindByFormat supplies the hits, capped at call.MaxResults, together with the full match
 * count, and _liveFindHits then filters them. An empty set returns the empty-result message.
 * Otherwise a header is followed by one line per hit, with table-cell context and a hint that
 * tells apart identical quotes, and a truncation note when not every match is listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MelnoRia.AddIn.Common.Tools;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        // Resolve every styled hit in the document and quote each match.
        private static OfficeToolExecutionResult _wordContentSearchRuns(OfficeToolCall call, dynamic doc,
            string query, IReadOnlyList<KeyValuePair<string, JsonElement>> fontFilter,
            IReadOnlyList<KeyValuePair<string, JsonElement>> paragraphFilter, string described)
        {
            int total;
            List<dynamic> hits = WordFindByFormat.Matches(doc, query, fontFilter,
                paragraphFilter, call.MaxResults, out total);
            // total is passed by ref so it stays in step with the list that _liveFindHits returns.
            hits = _liveFindHits(hits, ref total);
            if (hits.Count == 0)
            {
                return OfficeToolExecutionResult.Ok(WordFindByFormat.EmptyResult(described));
            }

            // Quotes are normalized and cut to 48 characters, and here they serve only to find
            // hits that read alike.
            var quotes = hits.Select(range => WordTargets.Shorten(WordTargets.Normalize(WordTargets.ReadText(range)), 48)).ToList();
            var spans = WordTableSpans.Build(doc);
            var lines = new List<string>
            {
                described,
                string.Format("matches={0} shown={1}", total, hits.Count),
                "action=delete or update with the same font=/paragraph= acts on every match (including runs inside table cells) — do not search again per stem.",
                "find≈quote | container | style | list | fmt | text",
                "(Word toggles: -1=on, 0=off, mixed=not uniform over the range)"
            };
            for (var index = 0; index < hits.Count; index++)
            {
                // For quotes [a, b, a], index 2 gets duplicates=2 and ordinal=2, so it reads as
                // the second of two.
                int duplicates = quotes.Count(q => q == quotes[index]);
                var ordinal = 0;
                for (var slot = 0; slot <= index; slot++)
                {
                    if (quotes[slot] == quotes[index])
                    {
                        ordinal++;
                    }
                }
                lines.Add(WordTargets.RangeLine(hits[index], spans, TextPreviewChars, WordStructure.OccurrenceHint(ordinal, duplicates)));
            }

            // The count can exceed the listed hits when the search was capped at MaxResults.
            if (total > hits.Count)
            {
                lines.Add(string.Format("TRUNCATED: {0} of {1} matches shown — the same font=/paragraph= ", hits.Count, total)
                    + "on delete/update still covers all of them.");
            }

            return OfficeToolExecutionResult.Ok(string.Join("\n", lines));
        }
    }
}
