using System;
using System.Collections.Generic;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _wordContentSearch(OfficeToolCall call, dynamic doc)
        {
            var fontFilter = WordFormatFacts.Bag(call, "font");
            var paraFilter = WordFormatFacts.Bag(call, "paragraph");
            // Any font or paragraph filter selects format mode, even when the query is empty.
            bool hasFormat = fontFilter.Count > 0 || paraFilter.Count > 0;

            var query = call.GetString("query") ?? "";

            // An empty ask is a *discoverability* gesture — answer with the document's opening
            // paragraphs instead of a zero-match dead end. Empty ask = "what is this document?"
            if (!hasFormat && query.Trim().Length == 0)
            {
                List<string> first = WordTargets.ReadParagraphTexts(doc);
                // MaxResults also caps the overview. With MaxResults 5 and 12 paragraphs this
                // prints "shown=5 of 12".
                int overview = call.MaxResults;
                var lines = new List<string>
                {
                    "query=(none) — first paragraphs; use word_document action=get for structure",
                    $"shown={Math.Min(overview, first.Count)} of {first.Count}"
                };
                for (int i = 0; i < first.Count && i < overview; i++)
                {
                    lines.Add(WordTargets.Shorten(first[i], 48));
                }
                return OfficeToolExecutionResult.Ok(string.Join("\n", lines));
            }

            string filterDescription = WordFindByFormat.Describe(query, fontFilter, paraFilter);

            if (hasFormat)
            {
                // The query is passed along too, so text and format constraints can combine.
                return _wordContentSearchRuns(call, doc, query, fontFilter, paraFilter, filterDescription);
            }

            // TEXT MODE — per paragraph: the match is located in the paragraph texts, so each hit
            // says WHERE the string lives.
            List<string> paragraphs = WordTargets.ReadParagraphTexts(doc);
            // The returned list is capped at MaxResults, while matchingTotal counts every match.
            var matching = WordStructure.MatchingParagraphs(paragraphs, query, call.MaxResults, out int matchingTotal);

            if (matching.Count == 0)
            {
                return OfficeToolExecutionResult.Ok(WordFindByFormat.EmptyResult(filterDescription));
            }

            // Built once here and reused for every hit line rather than per paragraph.
            var newRanges = WordTableSpans.Build(doc);
            var lines2 = new List<string>
            {
                filterDescription,
                $"matches={matchingTotal}",
                "find≈quote | container | style | list | fmt | text",
                "(Word toggles: -1=on, 0=off, mixed=not uniform over the range)"
            };

            foreach (int number in matching)
            {
                // Entries in matching are 1-based paragraph numbers, hence the -1 when indexing
                // paragraphs.
                var located = WordStructure.LocateQuote(WordTargets.Shorten(paragraphs[number - 1], 48), paragraphs, number);
                lines2.Add(WordTargets.ParagraphLine(doc, number, newRanges, TextPreviewChars, WordStructure.OccurrenceHint(located.Item1, located.Item2), withFormat: true));
            }

            // For example, 30 matches with MaxResults 10 shows 10 and adds this warning so the
            // list is not read as complete.
            if (matchingTotal > matching.Count)
            {
                lines2.Add($"TRUNCATED: {matching.Count} of {matchingTotal} matches shown — narrow the query or " + "raise maxResults rather than assuming these are all.");
            }

            return OfficeToolExecutionResult.Ok(string.Join("\n", lines2));
        }

        /// <summary>
        /// Drops hits a tracked change has since deleted.
        /// <para>
        /// Every hit whose range is deleted is omitted, and the total is lowered by the number of
        /// omitted hits, so the caller only sees matches that are still live.
        /// </para>
        /// </summary>
        private static List<object> _liveFindHits(List<object> hits, ref int totalMatches)
        {
            var live = new List<object>(hits.Count);
            foreach (dynamic hit in hits)
            {
                if (!WordRevisionMap.IsDeleted(hit))
                {
                    live.Add(hit);
                }
            }
            // Never negative, since live only receives items from hits. For example, 8 hits with 2
            // deleted lowers the total by 2.
            int omitted = hits.Count - live.Count;
            // Keep the total in step with the hits actually returned.
            if (omitted > 0)
            {
                totalMatches -= omitted;
            }
            return live;
        }
    }
}
