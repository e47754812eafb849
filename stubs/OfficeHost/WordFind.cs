using System;
using System.Collections.Generic;
using System.Linq;

namespace OfficeHost
{
    /// <summary>
    /// Range.Find as a plain search: the text (case-insensitive) and, with Format on, the font and paragraph values set
    /// on Find.Font / Find.ParagraphFormat, which every matched character must carry (with no text, a run of such
    /// characters matches). A hit moves the range onto it; the next Execute goes on after it.
    /// </summary>
    public sealed class WordFind
    {
        private readonly WordRange _range;
        private readonly Dictionary<string, object> _font = new Dictionary<string, object>();
        private readonly Dictionary<string, object> _paragraph = new Dictionary<string, object>();
        private int _scopeEnd = -1;

        internal WordFind(WordRange range)
        {
            _range = range;
        }

        public string Text { get; set; } = "";

        public bool Forward { get; set; } = true;

        /// <summary>0 wdFindStop: the search ends at the end of the range it started on.</summary>
        public int Wrap { get; set; }

        public bool MatchWildcards { get; set; }

        public bool Format { get; set; }

        public WordFont Font => new WordFont(_font);

        public WordParagraphFormat ParagraphFormat => new WordParagraphFormat(_paragraph);

        public void ClearFormatting()
        {
            _font.Clear();
            _paragraph.Clear();
        }

        public bool Execute()
        {
            string text = _range.Story.Text;
            int from = _scopeEnd < 0 ? _range.Start : _range.End;
            if (_scopeEnd < 0)
                _scopeEnd = _range.End;
            for (int at = from; at < _scopeEnd; at++)
            {
                int end = Text.Length > 0
                    ? (string.Compare(text, at, Text, 0, Text.Length, StringComparison.OrdinalIgnoreCase) == 0 && at + Text.Length <= _scopeEnd ? at + Text.Length : -1)
                    : _carries(at) ? at + 1 : -1;
                if (end < 0 || Enumerable.Range(at, end - at).Any(i => !_carries(i)))
                    continue;
                while (Text.Length == 0 && end < _scopeEnd && _carries(end))
                    end++;
                _range.SetRange(at, end);
                return true;
            }

            return false;
        }

        /// <summary>Whether the character carries every value asked for (paragraph marks carry none without Format).</summary>
        private bool _carries(int index)
        {
            if (!Format || _font.Count + _paragraph.Count == 0)
                return true;
            if (_range.Story.Text[index] == '\r')
                return false;
            var character = _range.Story.Range(index, index + 1);
            return _font.All(p => Equals(typeof(WordFont).GetProperty(p.Key).GetValue(character.Font), p.Value))
                && _paragraph.All(p => Equals(typeof(WordParagraphFormat).GetProperty(p.Key).GetValue(character.ParagraphFormat), p.Value));
        }
    }
}
