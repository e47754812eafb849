using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// Reads the structure of a Word document from its paragraphs: headings by outline level,
    /// likely headings derived from formatting, style counts, and text lookups.
    /// </summary>
    internal static class WordStructure
    {
        public const int MaxHeadings = 40;
        public const int MaxDerivedHeadings = 20;
        public const int MaxStyles = 20;

        /// <summary>
        /// Word's body text level. Levels 1 to 9 are headings.
        /// </summary>
        public const int BodyOutlineLevel = 10;
        private const int MaxQuoteChars = 100;
        private const int MaxCandidateChars = 90;
        private const int MaxCandidateWords = 12;

        /// <summary>
        /// What the outline says when no paragraph carries an outline level.
        /// </summary>
        public const string NoOutlineLevelNote =
            "  (none) — no paragraph carries an outline level, so Word itself knows no structure " +
            "here. This is not the same as the document having none.";

        /// <summary>
        /// One line for whatever object types the document's body holds.
        /// </summary>
        public static string InventoryLine(
            System.Collections.Generic.IEnumerable<(string kind, int count, string example)> kinds)
        {
            return ObjectInventory.Line(kinds,
                "paragraphs only — no tables, images, comments or fields");
        }

        /// <summary>
        /// Counts how many non-blank paragraphs carry each text, ignoring case.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, int> SharedTexts(
            System.Collections.Generic.IReadOnlyList<WordParagraph> paragraphs)
        {
            var counts = new System.Collections.Generic.Dictionary<string, int>(
                System.StringComparer.OrdinalIgnoreCase);
            foreach (var paragraph in paragraphs)
            {
                if (string.IsNullOrWhiteSpace(paragraph.Text)) { continue; }
                // The comparer is case-insensitive, so "Summary" and "SUMMARY" add to one count.
                // Blank paragraphs never enter the map.
                counts[paragraph.Text] = counts.TryGetValue(paragraph.Text, out var n) ? n + 1 : 1;
            }
            return counts;
        }

        /// <summary>
        /// Numbered lines for the paragraphs that carry an outline level.
        /// </summary>
        public static System.Collections.Generic.List<string> HeadingLines(
            System.Collections.Generic.IReadOnlyList<WordParagraph> paragraphs,
            System.Collections.Generic.IReadOnlyDictionary<string, int> shared, out int total)
        {
            total = 0;
            var lines = new System.Collections.Generic.List<string>();
            // Sized to BodyOutlineLevel so levels 1 to 9 index directly; slot 0 is never used.
            var counters = new int[BodyOutlineLevel];
            foreach (var paragraph in paragraphs)
            {
                int level = paragraph.OutlineLevel;
                // Body text (level 10), out-of-range levels and blank headings are neither
                // numbered nor counted.
                if (level < 1 || level > 9 || string.IsNullOrWhiteSpace(paragraph.Text)) { continue; }
                total++;
                counters[level]++;
                // A new heading restarts numbering below its own level. For example, levels 1, 2,
                // 2, 1, 2 number as 1, 1.1, 1.2, 2, 2.1.
                for (int deeper = level + 1; deeper <= 9; deeper++) { counters[deeper] = 0; }
                // Numbering and the total keep advancing past the cap, so later headings get the
                // same numbers they would have in a full outline.
                if (lines.Count >= MaxHeadings) { continue; }
                var sb = new System.Text.StringBuilder();
                // A level skipped on the way down prints as 0, so a level-3 heading right after
                // the first level-1 heading reads 1.0.1.
                for (int k = 1; k <= level; k++)
                {
                    if (k > 1) { sb.Append('.'); }
                    sb.Append(counters[k]);
                }
                lines.Add($"  {sb} {Addressable(paragraph.Text, shared)}");
            }
            return lines;
        }

        /// <summary>
        /// Lines for paragraphs that look like headings without carrying an outline level,
        /// with the signals that made them candidates.
        /// </summary>
        public static System.Collections.Generic.List<string> DerivedHeadingLines(
            System.Collections.Generic.IReadOnlyList<WordParagraph> paragraphs,
            System.Collections.Generic.IReadOnlyDictionary<string, int> shared, out int total)
        {
            total = 0;
            var lines = new System.Collections.Generic.List<string>();
            for (int i = 0; i < paragraphs.Count; i++)
            {
                // Blank paragraphs are skipped, so an empty line between a title and its body does
                // not hide the body.
                var next = NextWithText(paragraphs, i);
                if (!LooksLikeHeading(paragraphs[i], next)) { continue; }
                total++;
                // The total still counts candidates past the cap, so the caller can report how
                // many were left out.
                if (lines.Count >= MaxDerivedHeadings) { continue; }
                var signals = new System.Collections.Generic.List<string>();
                if (paragraphs[i].Bold) { signals.Add("bold"); }
                if (Introduces(paragraphs[i], next)) { signals.Add("followed by longer text"); }
                lines.Add($"  ~ {Addressable(paragraphs[i].Text, shared)} [{string.Join(", ", signals)}]");
            }
            return lines;
        }

        /// <summary>
        /// Signals: a short line that is not a list item and does not end like a sentence, AND either
        /// bold or followed by a longer paragraph.
        /// </summary>
        public static bool LooksLikeHeading(WordParagraph paragraph, WordParagraph? next)
        {
            string t = paragraph.Text;
            // List items and long lines are excluded before the word count, so the split only runs
            // on short text.
            if (string.IsNullOrWhiteSpace(t) || paragraph.InList || t.Length > MaxCandidateChars)
            { return false; }
            if (t.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries).Length
                > MaxCandidateWords) { return false; }
            // The whitespace check above guarantees at least one character here.
            char last = t[t.Length - 1];
            if (last == '.' || last == '!' || last == '?') { return false; }
            return paragraph.Bold || Introduces(paragraph, next);
        }

        /// <summary>
        /// The most used paragraph styles with their counts.
        /// </summary>
        public static System.Collections.Generic.List<string> StyleLines(
            System.Collections.Generic.IReadOnlyList<WordParagraph> paragraphs)
        {
            var counts = new System.Collections.Generic.Dictionary<string, int>(
                System.StringComparer.OrdinalIgnoreCase);
            foreach (var paragraph in paragraphs)
            {
                // Paragraphs with no style name are grouped under "?" rather than dropped.
                string key = string.IsNullOrWhiteSpace(paragraph.Style) ? "?" : paragraph.Style;
                counts[key] = counts.TryGetValue(key, out var n) ? n + 1 : 1;
            }
            // Only the top MaxStyles styles by count are listed. Styles with equal counts come out
            // in no guaranteed order.
            return counts.OrderByDescending(entry => entry.Value)
                .Take(MaxStyles)
                .Select(entry => $"  {entry.Key}={entry.Value}")
                .ToList();
        }

        /// <summary>
        /// A shortened quote of the text, noting when several paragraphs share it.
        /// </summary>
        public static string Addressable(string text, System.Collections.Generic.IReadOnlyDictionary<string, int> shared)
        {
            string quote = WordAnchors.Shorten(text, MaxQuoteChars);
            // A text missing from the map, such as a blank one, is quoted without a note. The hint
            // appears only when two or more paragraphs share the text.
            return shared.TryGetValue(text, out int count) && count > 1
                ? $"{quote}  ({count} paragraphs share this text — add occurrence=)"
                : quote;
        }

        /// <summary>
        /// One-based numbers of the non-blank paragraphs containing the query, up to maxResults.
        /// </summary>
        public static System.Collections.Generic.List<int> MatchingParagraphs(
            System.Collections.Generic.IReadOnlyList<string> texts, string query,
            int maxResults, out int totalMatches)
        {
            var matches = new System.Collections.Generic.List<int>();
            totalMatches = 0;
            for (int i = 0; i < texts.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(texts[i])) { continue; }
                if (!WordAnchors.TextMatches(texts[i], query, WordAnchors.MatchMode.Contains)) { continue; }
                totalMatches++;
                // totalMatches counts every match, even those beyond maxResults. A maxResults of
                // zero or less returns an empty list but still gives the full count.
                if (matches.Count < maxResults) { matches.Add(i + 1); }
            }
            return matches;
        }

        /// <summary>
        /// Two facts against the same rule: how many paragraphs carry the text, and the rank
        /// of THIS one among them, counting over all paragraphs.
        /// </summary>
        public static (int occurrence, int total) LocateQuote(
            string quote, System.Collections.Generic.IReadOnlyList<string> texts, int oneBasedIndex)
        {
            int occurrence = 0, total = 0;
            for (int i = 0; i < texts.Count; i++)
            {
                // Unlike MatchingParagraphs, this loop does not skip blank paragraphs. The match
                // rule is the one used when resolving an occurrence, so the numbers line up with
                // it.
                if (!WordAnchors.TextMatches(texts[i], quote, WordAnchors.MatchMode.Auto)) { continue; }
                total++;
                // Occurrence stays 0 when the paragraph at oneBasedIndex does not match the quote,
                // or when the index is out of range.
                if (i + 1 == oneBasedIndex) { occurrence = total; }
            }
            return (occurrence, total);
        }

        public static string OccurrenceHint(int occurrence, int total)
        {
            // A unique text gets no hint, so output stays unchanged in the common case.
            return total > 1 ? $" (occurrence={occurrence} of {total})" : "";
        }

        private static bool Introduces(WordParagraph paragraph, WordParagraph? next)
        {
            // The next paragraph must be more than twice as long. A 10-character line needs a
            // follower of at least 21 characters.
            return next != null && next.Value.Text.Length > paragraph.Text.Length * 2;
        }

        private static WordParagraph? NextWithText(
            System.Collections.Generic.IReadOnlyList<WordParagraph> paragraphs, int index)
        {
            for (int j = index + 1; j < paragraphs.Count; j++)
            {
                if (!string.IsNullOrWhiteSpace(paragraphs[j].Text)) { return paragraphs[j]; }
            }
            return null;
        }

        public readonly struct WordParagraph
        {
            public WordParagraph(string text, int outlineLevel, string style, bool bold, bool inList)
            {
                Text = text; OutlineLevel = outlineLevel; Style = style; Bold = bold; InList = inList;
            }
            public string Text { get; }
            public int OutlineLevel { get; }
            public string Style { get; }
            public bool Bold { get; }
            public bool InList { get; }
        }
    }
}
