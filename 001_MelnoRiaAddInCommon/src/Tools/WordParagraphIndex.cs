using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools;

// A single-pass, memoized snapshot of the Word document during one tool batch:
// per live paragraph its number, range, start/end, text and heading level,
// plus the display-view text of every paragraph. Built lazily and shared by the
// callers of one batch, so their text matching and positional lookups walk one
// materialized list instead of each issuing COM round-trips per call.
internal sealed class WordParagraphIndex : IDisposable
{
    // The most recently bound index on this thread — lets callers reuse it without
    // threading it through every call.
    [ThreadStatic] private static WordParagraphIndex _current;
    private readonly WordParagraphIndex _previous;
    private readonly Dictionary<int, Entry> _byNumber = new Dictionary<int, Entry>();
    private readonly List<string> _alignedTexts;

    private WordParagraphIndex(WordRevisionMap map, List<Entry> live, List<string> alignedTexts, WordParagraphIndex previous)
    {
        Map = map;
        Live = live;
        _alignedTexts = alignedTexts;
        ParagraphCount = alignedTexts.Count;
        _previous = previous;
        foreach (var entry in live)
        {
            _byNumber[entry.Number] = entry;
        }
    }

    public WordRevisionMap Map { get; }
    // Live paragraphs only, document order: number, range, start and end position.
    public IReadOnlyList<Entry> Live { get; }
    // Display-view text of EVERY paragraph, indexed by paragraph position; paragraphs
    // covered by the revision map or that failed to read hold an empty string.
    public IReadOnlyList<string> AlignedTexts => _alignedTexts;
    public int ParagraphCount { get; }
    public static WordParagraphIndex Current => _current;

    // The current index on this thread; without one, a fresh index is read for this doc.
    public static WordParagraphIndex For(dynamic doc)
    {
        // Unlike Bind, a freshly read index is not made current and is not cached.
        return _current ?? Read(doc);
    }

    // Build the index for this doc and make it current on this thread.
    public static WordParagraphIndex Bind(dynamic doc)
    {
        // The index being replaced is kept as the previous one so that Dispose can restore it,
        // which lets nested Bind/Dispose scopes unwind in order.
        var e = Read(doc, _current);
        _current = e;
        return e;
    }

    public void Dispose()
    {
        // Only the index that is current restores its predecessor, so disposing an index after a
        // later Bind has replaced it leaves the newer one in place.
        if (ReferenceEquals(_current, this))
        {
            _current = _previous;
        }
    }

    public bool TryRange(int paragraphNumber, out object range)
    {
        if (_byNumber.TryGetValue(paragraphNumber, out var entry))
        {
            range = entry.Range;
            return true;
        }
        range = null;
        return false;
    }

    // Live paragraphs starting at or after startAfter (and inside the optional table),
    // whose text matches, in document order — pure memory scan.
    public List<int> FindIndexes(string find, int startAfter, int? tableIndex, WordTableSpans spans, WordAnchors.MatchMode match)
    {
        var indexes = new List<int>();
        foreach (var entry in Live)
        {
            if (entry.Start < startAfter)
            {
                continue;
            }
            // The table filter applies only when both the spans and a table index are supplied;
            // otherwise every paragraph passes.
            if (spans != null && tableIndex.HasValue && spans.TableIndexAt(entry.Start) != tableIndex.Value)
            {
                continue;
            }
            // Blank paragraphs never match, even when the search text itself would match them.
            if (string.IsNullOrWhiteSpace(entry.Text) || !WordAnchors.TextMatches(entry.Text, find, match))
            {
                continue;
            }
            indexes.Add(entry.Number);
        }
        return indexes;
    }

    // End position of the first heading (outline level 1–9) whose text matches the scope.
    public int ScopeEnd(string scope, WordAnchors.MatchMode match)
    {
        foreach (var entry in Live)
        {
            // Outline level 10 marks body text, and level 10 is also the fallback when the level
            // cannot be read, so only levels 1 to 9 count as headings here.
            if (entry.OutlineLevel <= 0 || entry.OutlineLevel >= 10)
            {
                continue;
            }
            if (WordAnchors.TextMatches(entry.Text, scope, match))
            {
                return entry.End;
            }
        }
        // This throws instead of returning a sentinel value, so a scope that matches no heading
        // stops the caller.
        throw OfficeToolArgumentException.ForRule(
            "REF_FROM_READ",
            "No heading " + WordAnchors.DescribeMatchMode(scope, match) + " '" + WordTargets.Shorten(scope, 80) + "'. Use a heading quote from the digest.");
    }

    // One walk over every paragraph: paragraphs covered by the revision map get an empty
    // display text and no entry; the rest record range, start, end, heading level and text.
    // A paragraph that faults while being read gets an empty display text and no entry.
    private static WordParagraphIndex Read(dynamic doc, WordParagraphIndex previous = null)
    {
        var map = WordRevisionMap.Read(doc);
        var live = new List<Entry>();
        var paragraphCount = (int)doc.Paragraphs.Count;
        var alignedTexts = new List<string>(paragraphCount);
        // Word paragraph numbers are 1-based, so AlignedTexts[i - 1] corresponds to paragraph i.
        for (var i = 1; i <= paragraphCount; i++)
        {
            try
            {
                var r = doc.Paragraphs.Item(i).Range;
                if (map.Covers(r))
                {
                    // An empty string is still added so that AlignedTexts stays aligned with
                    // paragraph positions; there is one slot per paragraph even when no entry is
                    // made.
                    alignedTexts.Add("");
                    continue;
                }
                int qStart = (int)r.Start;
                int qEnd = (int)r.End;
                // Defaults to 10, a non-heading level, so a paragraph whose OutlineLevel read
                // throws is still kept as a live entry but is never matched as a heading.
                var level = 10;
                try { level = (int)doc.Paragraphs.Item(i).OutlineLevel; } catch { }
                string text = WordTargets.ReadText(r);
                // The normalized text goes into AlignedTexts, while the raw text is kept on the
                // entry that is used for matching.
                alignedTexts.Add(WordTargets.Normalize(text));
                live.Add(new Entry(i, qStart, qEnd, level, text, r));
            }
            catch
            {
                // Any failure while reading a paragraph keeps alignment with an empty slot and
                // drops the entry, so one bad paragraph does not abort the whole walk.
                alignedTexts.Add("");
            }
        }
        return new WordParagraphIndex(map, live, alignedTexts, previous);
    }

    internal readonly struct Entry
    {
        public Entry(int number, int start, int end, int outlineLevel, string text, object range)
        {
            Number = number;
            Start = start;
            End = end;
            OutlineLevel = outlineLevel;
            Text = text;
            Range = range;
        }

        public int Number { get; }
        public int Start { get; }
        public int End { get; }
        public int OutlineLevel { get; }
        public string Text { get; }
        public object Range { get; }
    }
}
