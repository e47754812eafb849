using System;
using System.Collections.Generic;
using System.Linq;

namespace OfficeHost
{
    /// <summary>
    /// One story of a Word document (the main text, a header or footer, a footnote, a comment, a text box): its text,
    /// each character's formatting as a property bag, and the ranges that point into it, which move with every edit
    /// as Word's ranges do. Paragraph formatting lives on the paragraph's mark ('\r'), as in Word.
    /// </summary>
    public sealed class WordStory
    {
        private readonly List<WeakReference<WordRange>> _ranges = new List<WeakReference<WordRange>>();
        internal string Text = "";
        internal readonly List<Dictionary<string, object>> Formats = new List<Dictionary<string, object>>();

        internal WordStory(WordDocument document, int type, string text)
        {
            Document = document;
            Type = type;
            Replace(0, 0, text, null);
        }

        internal WordDocument Document { get; }

        /// <summary>WdStoryType: 1 main text, 2 footnotes, 4 comments, 5 text frame, 7 primary header, 9 primary footer.</summary>
        internal int Type { get; }

        internal WordRange Range(int start, int end) => new WordRange(this, start, end);

        internal void Track(WordRange range)
        {
            _ranges.RemoveAll(r => !r.TryGetTarget(out _));
            _ranges.Add(new WeakReference<WordRange>(range));
        }

        /// <summary>
        /// Replaces [start, end) by text and moves every range of the story: positions after the edit shift, a range
        /// that holds the writer (the range written through, if any) grows with it, any other range starting at an
        /// insertion point moves behind the new text. New characters take the formatting of the character before them, new paragraph marks that of the
        /// paragraph they split.
        /// </summary>
        internal void Replace(int start, int end, string text, WordRange writer)
        {
            int delta = text.Length - (end - start);
            int ws = writer?.Start ?? start, we = writer?.End ?? end;
            var formats = new List<Dictionary<string, object>>(text.Length);
            int mark = Text.IndexOf('\r', end);
            for (int i = 0; i < text.Length; i++)
            {
                var source = text[i] == '\r' && mark >= 0 ? Formats[mark]
                    : start > 0 && Text[start - 1] != '\r' ? Formats[start - 1] : end < Formats.Count ? Formats[end] : null;
                // A section break's data belongs to that one character.
                if (source != null && source.ContainsKey("Section"))
                    source = source.Where(p => p.Key != "Section").ToDictionary(p => p.Key, p => p.Value);
                formats.Add(source ?? new Dictionary<string, object>());
            }

            Text = Text.Substring(0, start) + text + Text.Substring(end);
            Formats.RemoveRange(start, end - start);
            Formats.InsertRange(start, formats);
            foreach (var weak in _ranges.ToArray())
            {
                if (!weak.TryGetTarget(out var range) || range == writer)
                    continue;
                bool holds = writer != null && range.Start <= ws && (we > ws ? we <= range.End : ws < range.End || range.End == range.Start);
                int s = range.Start, e = range.End;
                bool insertion = end == start;
                int newStart = s < start || (s == start && (!insertion || holds || e == s)) ? s
                    : s < end ? start + text.Length : s + delta;
                int newEnd = e < start || (e == start && !(insertion && holds)) ? e
                    : e < end ? start + text.Length : e + delta;
                range.Move(newStart, newEnd);
            }
        }

        internal void SetFormat(int start, int end, string key, object value)
        {
            for (int i = start; i < end && i < Formats.Count; i++)
            {
                if (Formats[i].TryGetValue(key, out var old) && Equals(old, value))
                    continue;
                var copy = new Dictionary<string, object>(Formats[i]) { [key] = value };
                Formats[i] = copy;
            }
        }

        internal void ClearFormat(int start, int end, string[] keys)
        {
            for (int i = start; i < end && i < Formats.Count; i++)
                if (keys.Any(Formats[i].ContainsKey))
                    Formats[i] = Formats[i].Where(p => !keys.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
        }

        /// <summary>The paragraph marks of the paragraphs that [start, end) touches.</summary>
        internal List<int> MarksOf(int start, int end)
        {
            var marks = new List<int>();
            int from = Math.Max(0, Math.Min(start, Text.Length));
            for (int mark = Text.IndexOf('\r', from); mark >= 0; mark = Text.IndexOf('\r', mark + 1))
            {
                marks.Add(mark);
                // The next paragraph starts after the mark and a cell or row end right after it.
                if (mark + (mark + 1 < Text.Length && Text[mark + 1] == '\a' ? 2 : 1) >= end)
                    break;
            }

            return marks;
        }

        /// <summary>Paragraph spans: each ends after its '\r' and a cell or row end ('\a') right after it.</summary>
        internal List<(int Start, int End)> ParagraphSpans(int from, int to)
        {
            var spans = new List<(int, int)>();
            int start = 0;
            for (int mark = Text.IndexOf('\r'); mark >= 0; mark = Text.IndexOf('\r', start))
            {
                int end = mark + 1 < Text.Length && Text[mark + 1] == '\a' ? mark + 2 : mark + 1;
                // A point after the last mark (the story's end) belongs to the last paragraph.
                if (end > from && (start < to || (start == to && from == to)) || from == to && end == from && end == Text.Length)
                    spans.Add((start, end));
                start = end;
            }

            return spans;
        }
    }
}
