using System;
using System.Collections.Generic;
using System.Text;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// The find=/in= target vocabulary of the document tool: a paragraph or a table
    /// is named by a quote of its text — the same quote `action=list` showed the model.
    /// Pure text logic, so the matching rules are pinned without a bridged document.
    /// </summary>
    public static class WordAnchors
    {
        /// <summary>
        /// Preview length of a quote inside an ambiguity list — a quote must be long
        /// enough to tell two similar paragraphs apart, and short enough to keep the
        /// refusal readable.
        /// </summary>
        private const int CandidatePreviewChars = 90;

        /// <summary>
        /// Candidates the refusal names at most; a quote matching more is refused too,
        /// but the list itself stays a screen long.
        /// </summary>
        private const int CandidateLimit = 10;

        /// <summary>
        /// How a find= quote is compared with a paragraph. exact needs the whole
        /// paragraph to be the quote; prefix a leading part of it; contains any part;
        /// auto picks prefix when the quote ends in a truncation marker, exact otherwise.
        /// </summary>
        public enum MatchMode
        {
            Auto = 0,
            Exact = 1,
            Prefix = 2,
            Contains = 3,
        }

        /// <summary>Collapse Word's control characters and any whitespace run to one space.</summary>
        public static string Normalize(string text)
        {
            var builder = new StringBuilder();
            bool pendingSpace = false;
            foreach (var ch in text ?? "")
            {
                // Char 7 is treated as whitespace so cell and row marks collapse with the spaces
                // around them. Leading and trailing space is dropped, because a space is written
                // only before the next visible character.
                if (char.IsWhiteSpace(ch) || ch == (char)7) // 7 = table cell/row mark
                {
                    // Setting pendingSpace only once text exists means leading whitespace never
                    // yields a space.
                    pendingSpace = builder.Length > 0;
                    continue;
                }
                if (pendingSpace) { builder.Append(' '); pendingSpace = false; }
                builder.Append(ch);
            }
            return builder.ToString();
        }

        /// <summary>Cut a value down for a message or an error payload.</summary>
        public static string Shorten(string value, int max)
        {
            value = (value ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            // Cuts at max characters and adds "…", so the result can be max+1 characters long. The
            // cut is by UTF-16 unit and can split a surrogate pair.
            return value.Length > max ? value.Substring(0, max) + "…" : value;
        }

        public static MatchMode ParseMatchMode(string? raw)
        {
            // Comparison ignores case and surrounding space. Null and "" both mean auto.
            var trimmed = (raw ?? "").Trim().ToLowerInvariant();
            switch (trimmed)
            {
                case "":
                case "auto":
                    return MatchMode.Auto;
                case "exact":
                    return MatchMode.Exact;
                case "prefix":
                    return MatchMode.Prefix;
                case "contains":
                    return MatchMode.Contains;
                default:
                    throw OfficeToolArgumentException.ForRule("REF_FROM_READ", "match='" + raw + "' is unknown. Use exact (default for a complete quote), prefix, or contains.");
            }
        }

        /// <summary>
        /// Does the paragraph/cell text match the quote? Empty text never matches — a
        /// mark-only paragraph has nothing to quote back. In auto, a quote ending in a
        /// truncation marker (… or ...) matches as its leading part — exactly what the
        /// list call prints. A complete line matches exactly: "left" is not "left,side".
        /// </summary>
        public static bool TextMatches(string? haystack, string? needle, MatchMode mode = MatchMode.Auto)
        {
            var text = Normalize(haystack);
            var normalizedNeedle = Normalize(needle);
            // Stripping happens before the empty check, so a quote made only of "…" or "..."
            // matches nothing.
            var core = _stripFindTruncation(normalizedNeedle);
            if (core.Length == 0 || text.Length == 0) return false;
            // A marker was present exactly when stripping shortened the quote. Example: "Total
            // sales…" becomes prefix "Total sales", while "Total sales" stays exact. With an
            // explicit mode the marker is still removed.
            var effective = mode == MatchMode.Auto
                ? (core.Length < normalizedNeedle.Length ? MatchMode.Prefix : MatchMode.Exact)
                : mode;
            switch (effective)
            {
                case MatchMode.Prefix:
                    return text.StartsWith(core, StringComparison.OrdinalIgnoreCase);
                case MatchMode.Contains:
                    return text.IndexOf(core, StringComparison.OrdinalIgnoreCase) >= 0;
                default:
                    return string.Equals(text, core, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>How the refusal text names the comparison that was asked for.</summary>
        public static string DescribeMatchMode(string? needle, MatchMode mode)
        {
            var normalizedNeedle = Normalize(needle);
            // Uses the same auto rule as TextMatches, so a refusal names the comparison that
            // actually ran.
            var effective = mode == MatchMode.Auto
                ? (_stripFindTruncation(normalizedNeedle).Length < normalizedNeedle.Length ? MatchMode.Prefix : MatchMode.Exact)
                : mode;
            switch (effective)
            {
                case MatchMode.Prefix: return "starts with";
                case MatchMode.Contains: return "contains";
                default: return "is exactly";
            }
        }

        /// <summary>
        /// Drop the truncation marker — the ellipsis character (…) or a three-dot run —
        /// from the end of a normalized quote, so a prefix-shaped quote can match below.
        /// </summary>
        private static string _stripFindTruncation(string normalized)
        {
            if (normalized.Length == 0) return normalized;
            var trimmed = normalized.TrimEnd();
            // Repeated so that stacked markers like "text... …" strip fully. A lone "." or ".." is
            // kept as sentence punctuation, and the loop stops there.
            while (trimmed.Length > 0 && (trimmed[trimmed.Length - 1] == '\u2026' || trimmed[trimmed.Length - 1] == '.'))
            {
                if (trimmed[trimmed.Length - 1] == '\u2026') { trimmed = trimmed.Substring(0, trimmed.Length - 1).TrimEnd(); continue; }
                // three-dot ellipsis
                if (trimmed.Length >= 3 && trimmed.EndsWith("...", StringComparison.Ordinal)) { trimmed = trimmed.Substring(0, trimmed.Length - 3).TrimEnd(); continue; }
                break;
            }
            return trimmed;
        }

        /// <summary>Does a row of header cell texts match a quote — across the `A|B` join, or per cell?</summary>
        public static bool HeaderRowMatches(IEnumerable<string> headers, string? needle)
        {
            var normalizedNeedle = Normalize(needle);
            if (normalizedNeedle.Length == 0) return false;
            var cells = new List<string>();
            foreach (var header in headers)
                cells.Add(Normalize(header));
            // Matching against the joined "A|B" form lets a quote copied from a header list span
            // cells. Searching the joined string already covers each single cell, so the per-cell
            // loop finds nothing new.
            if (string.Join("|", cells).IndexOf(normalizedNeedle, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            foreach (var cell in cells)
            {
                if (cell.StartsWith(normalizedNeedle, StringComparison.OrdinalIgnoreCase) ||
                    cell.IndexOf(normalizedNeedle, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// One "occurrence=N: quote" line per matching paragraph, so an ambiguity
        /// refusal answers with something to copy.
        /// <para>
        /// An empty string when no preview function or no hits are given.
        /// </para>
        /// </summary>
        public static string DescribeCandidates(
            IReadOnlyList<int> hits,
            Func<int, string> previewOf,
            int limit = CandidateLimit)
        {
            if (previewOf == null || hits == null || hits.Count == 0) return "";
            var builder = new StringBuilder();
            int shown = Math.Min(hits.Count, limit);
            for (int i = 0; i < shown; i++)
                builder.Append("\noccurrence=").Append(i + 1).Append(": ").Append(Shorten(Normalize(previewOf(hits[i])), CandidatePreviewChars));
            if (hits.Count > shown)
                builder.Append("\n(… ").Append(hits.Count - shown).Append(" more)");
            return builder.ToString();
        }

        /// <summary>
        /// Resolve find= and occurrence= to exactly one index out of `hits` — a quote
        /// matching more than once never resolves silently, the refusal names what was
        /// found instead. When a preview function is given, each candidate carries its
        /// quote, so the model can pick.
        /// </summary>
        public static int PickOccurrence(IReadOnlyList<int> hits, int occurrence, string findLabel, Func<int, string>? previewOf = null)
        {
            if (hits == null || hits.Count == 0)
                throw OfficeToolArgumentException.ForRule("REF_FROM_READ", "find='" + Shorten(findLabel, 60) + "' matched nothing.");
            // With occurrence 0 or negative, a single hit resolves. Several hits are refused with
            // a candidate list, never resolved silently.
            if (hits.Count == 1 && occurrence <= 0)
                return hits[0];
            if (hits.Count > 1 && occurrence <= 0)
                throw OfficeToolArgumentException.ForRule(
                    "REF_FROM_READ",
                    $"find='{Shorten(findLabel, 60)}' matches {hits.Count} paragraphs. " +
                    "Pass occurrence=1..N, or narrow with scope=/in=." +
                    DescribeCandidates(hits, previewOf, CandidateLimit));
            // An explicit occurrence is checked against the hit count, and it is allowed even when
            // there is only one hit.
            int chosen = occurrence > 0 ? occurrence : 1;
            if (chosen < 1 || chosen > hits.Count)
                throw OfficeToolArgumentException.ForRule("REF_FROM_READ", $"occurrence={chosen} is out of range (1..{hits.Count}) for find='{Shorten(findLabel, 40)}'.");
            return hits[chosen - 1];
        }

        /// <summary>The same decision for a table= target — one message family, both wordings.</summary>
        public static int PickTableOccurrence(IReadOnlyList<int> hits, int occurrence, string inLabel)
        {
            // Follows PickOccurrence, but the refusal lists no candidates because no preview
            // function is taken.
            if (hits == null || hits.Count == 0)
                throw OfficeToolArgumentException.ForRule("REF_FROM_READ", $"in='{Shorten(inLabel, 60)}' matched no table.");
            if (hits.Count == 1 && occurrence <= 0)
                return hits[0];
            if (hits.Count > 1 && occurrence <= 0)
                throw OfficeToolArgumentException.ForRule("REF_FROM_READ", $"in='{Shorten(inLabel, 60)}' matches {hits.Count} tables. Pass occurrence=1..N to pick one.");
            int chosen = occurrence > 0 ? occurrence : 1;
            if (chosen < 1 || chosen > hits.Count)
                throw OfficeToolArgumentException.ForRule("REF_FROM_READ", $"occurrence={chosen} is out of range (1..{hits.Count}) for in='{Shorten(inLabel, 40)}'.");
            return hits[chosen - 1];
        }

        /// <summary>The presentation label of a paragraph address: the displayed quote.</summary>
        public static string FindLabel(string? text, int max = 48)
            => "find≈" + Shorten(Normalize(text), max);

        /// <summary>The presentation label of a table address: the displayed quote.</summary>
        public static string InLabel(string? header, int max = 48)
            => "in≈" + Shorten(Normalize(header), max);

        /// <summary>
        /// Normalize a table selector the way list and resolve_table share it: an in≈ or
        /// in= prefix, a trailing ": NxM" size caption and a headers= or first= prefix
        /// are stripped, leaving the bare quote.
        /// </summary>
        public static string NormalizeTableInQuote(string? raw)
        {
            // Strips in this order: label prefix, then size caption, then headers=/first=. That
            // way "in≈headers=A|B: 3x4" reduces to "A|B". Both prefixes are three characters,
            // since "≈" is one char.
            string trimmed = Normalize(raw);
            if (trimmed.StartsWith("in\u2248", StringComparison.OrdinalIgnoreCase))
                trimmed = trimmed.Substring(3).Trim();
            else if (trimmed.StartsWith("in=", StringComparison.OrdinalIgnoreCase))
                trimmed = trimmed.Substring(3).Trim();
            int sizeStart = _indexOfSizeCaption(trimmed);
            // A caption at position 0 is not stripped, so a quote cannot be reduced to nothing by
            // its caption.
            if (sizeStart > 0) trimmed = trimmed.Substring(0, sizeStart).Trim();
            if (trimmed.StartsWith("headers=", StringComparison.OrdinalIgnoreCase))
                trimmed = trimmed.Substring(8).Trim();
            if (trimmed.StartsWith("first=", StringComparison.OrdinalIgnoreCase))
                trimmed = trimmed.Substring(6).Trim();
            return trimmed;
        }

        /// <summary>
        /// Read an in= selector as an ordinal: index=N, tableN, or tN.
        /// </summary>
        public static bool TryParseTableOrdinal(string? raw, out int index)
        {
            index = 0;
            var value = NormalizeTableInQuote(raw);
            if (value.StartsWith("index=", StringComparison.OrdinalIgnoreCase))
                return int.TryParse(value.Substring(6).Trim(), out index) && index >= 1;
            if (value.StartsWith("table", StringComparison.OrdinalIgnoreCase))
                return int.TryParse(value.Substring(5).Trim(), out index) && index >= 1;
            // "t" must be followed directly by a digit, so words like "total" are not read as
            // ordinals.
            if (value.Length >= 2 && (value[0] == 't' || value[0] == 'T') && char.IsDigit(value[1]))
                return int.TryParse(value.Substring(1), out index) && index >= 1;
            return false;
        }

        /// <summary>Is this in= empty or only the dash-and-pipe rule a table list prints ("---|---")?</summary>
        public static bool IsTableListCaption(string? raw)
        {
            var value = NormalizeTableInQuote(raw);
            // An empty selector counts as a caption, so an empty in= is handled the same as a
            // printed table rule.
            if (value.Length == 0) return true;
            foreach (var ch in value)
                if (ch != '-' && ch != '|') return false;
            return true;
        }

        /// <summary>
        /// Does any cell carry the quote? Empty and dash-and-pipe quotes never match
        /// anything.
        /// </summary>
        public static bool AnyCellMatches(IEnumerable<string> cells, string? needle)
        {
            var value = NormalizeTableInQuote(needle);
            if (value.Length == 0 || IsTableListCaption(value)) return false;
            foreach (var cell in cells)
                if (HeaderRowMatches(new[] { cell }, value) ||
                    TextMatches(cell, value, MatchMode.Contains))
                    return true;
            return false;
        }

        /// <summary>
        /// Position of the ": NxM" size caption inside a list row's quote; -1 when absent.
        /// </summary>
        private static int _indexOfSizeCaption(string n)
        {
            // Needs a ':', digits, 'x', and digits. Spaces are allowed only after the colon, and
            // only a lowercase 'x' counts. Example: "Name|Qty: 3x2" returns the index of ':'.
            for (int i = 0; i < n.Length - 2; i++)
            {
                if (n[i] != ':') continue;
                int j = i + 1;
                while (j < n.Length && n[j] == ' ') j++;
                int digits = 0;
                while (j < n.Length && char.IsDigit(n[j])) { j++; digits++; }
                if (digits == 0 || j >= n.Length || n[j] != 'x') continue;
                j++;
                int digits2 = 0;
                while (j < n.Length && char.IsDigit(n[j])) { j++; digits2++; }
                if (digits2 != 0) return i;
            }
            return -1;
        }

        /// <summary>
        /// Resolve a find= quote against `count` items. `textOf(i)` is the 1-based
        /// item's text.
        /// </summary>
        public static int ResolveByFind(OfficeToolTarget target, int count, System.Func<int, string> textOf, string toolLabel, string label)
        {
            // Only find-kind targets with a non-empty quote are accepted. Other target kinds go
            // through different resolvers.
            if (!target.IsPresent || target.Kind != "find" || target.Find.Length == 0)
                throw OfficeToolArgumentException.ForRule("REF_FROM_READ", $"{toolLabel} needs find=\"…quote…\" from action=list to address a {label}.");
            var hits = new List<int>();
            // Items are 1-based, and textOf gets the same index that PickOccurrence later uses for
            // previews.
            for (int i = 1; i <= count; i++)
                if (TextMatches(textOf(i), target.Find, target.Match)) hits.Add(i);
            if (hits.Count == 0)
                throw OfficeToolArgumentException.ForRule("REF_FROM_READ", $"No {label} {DescribeMatchMode(target.Find, target.Match)} '{Shorten(target.Find, 60)}'. Run action=list and copy a quote from the result, or set match=contains to search inside the text.");
            return PickOccurrence(hits, target.Occurrence, target.Find, textOf);
        }

        /// <summary>
        /// The required 1-based index= argument, checked against `count`.
        /// </summary>
        public static int RequireIndex(OfficeToolCall call, int count, string toolLabel, string label)
        {
            if (!call.TryGetDouble("index", out double raw))
                throw OfficeToolArgumentException.ForRule("REF_FROM_READ", $"{toolLabel} needs index=N (1-based) from action=list to address a {label}.");
            // The cast truncates toward zero, so index=2.9 addresses item 2 and 0.5 becomes 0,
            // which is rejected.
            var index = (int)raw;
            if (index < 1 || index > count)
                throw OfficeToolArgumentException.ForRule("REF_FROM_READ", $"index={index} is out of range (1..{count}) for {label}. Run action=list.");
            return index;
        }

        /// <summary>
        /// The uniform ack line for a quote-addressed object: find≈quote | detail.
        /// </summary>
        public static string FindLine(string? quote, string detail)
            => "find≈" + Shorten(Normalize(quote), 48) + " | " + detail;
    }
}
