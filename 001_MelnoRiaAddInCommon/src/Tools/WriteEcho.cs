using System;
using System.Collections.Generic;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// The report a Word write returns: a head line, then one line per range saying what it held
    /// and what it holds now (or would hold, in a preview).
    /// </summary>
    internal static class WriteEcho
    {
        /// <summary>
        /// The before side OfficeToolExecutor._echoSides gives a range whose properties already
        /// had the requested values.
        /// </summary>
        internal const string Already = "already";

        internal sealed class Effect
        {
            private enum Kind { Change, Removal, Text, Insertion }

            private Kind _kind = Kind.Change;
            private readonly string _quote;
            private readonly string _before;
            private readonly string _after;
            private readonly bool _clearDirect;

            public Effect(string quote, string before, string after, bool clearDirect = false)
            {
                _quote = quote ?? "";
                _before = before ?? "";
                _after = after ?? "";
                _clearDirect = clearDirect;
            }

            /// <summary>Text a delete takes out of the document.</summary>
            public static Effect Removal(string text) => new Effect(text, text, "") { _kind = Kind.Removal };

            /// <summary>A range's text replaced by new text.</summary>
            public static Effect Text(string before, string after) => new Effect(before, before, after) { _kind = Kind.Text };

            /// <summary>Something put in at a point; the point is a place label or the text beside it.</summary>
            public static Effect Insertion(string point, string what) => new Effect(point, "", what) { _kind = Kind.Insertion };

            /// <summary>
            /// A property change whose sides are equal (style names ignore case, as the style
            /// apply does) or carry _echoSides' "already" changed nothing; clearing direct
            /// formatting still counts as a change. Text compares exactly.
            /// </summary>
            internal bool Unchanged
            {
                get
                {
                    if (_kind == Kind.Text) return string.Equals(_before, _after, StringComparison.Ordinal);
                    if (_kind != Kind.Change || _clearDirect) return false;
                    return _before == Already || string.Equals(_before, _after, StringComparison.OrdinalIgnoreCase);
                }
            }

            internal string Line(bool preview)
            {
                string quote = "\"" + WordTargets.Shorten(_quote, WordTargets.QuoteChars) + "\"";
                switch (_kind)
                {
                    case Kind.Removal:
                        return string.Format("{0} {1} ({2} chars)", preview ? "would remove" : "removed", quote, _quote.Length);
                    case Kind.Insertion:
                        return string.Format("{0} {1} | {2}", preview ? "would insert" : "inserted", _after, WordTargets.Shorten(_quote, WordTargets.QuoteChars));
                    case Kind.Text:
                        if (Unchanged) return quote + ": unchanged";
                        return string.Format("{0} {1} -> \"{2}\"", preview ? "would replace" : "replaced", quote, WordTargets.Shorten(_after, WordTargets.QuoteChars));
                }
                string cleared = _clearDirect ? (preview ? " +would clear direct formatting" : " +direct formatting cleared") : "";
                // _echoSides' no-change pair reads as one phrase: "already in the requested formatting".
                if (_before == Already || Unchanged) return quote + ": " + Already + " " + _after + cleared;
                return string.Format("{0}: {1} -> {2}{3}", quote, _before, _after, cleared);
            }
        }

        /// <summary>The head line, a count of ranges (and unchanged ones), then one line per effect in order.</summary>
        public static string Report(string head, List<Effect> effects, bool preview)
        {
            int unchanged = effects.Count(e => e.Unchanged);
            var lines = new List<string>
            {
                head + string.Format(" ranges={0}", effects.Count) + (unchanged > 0 ? string.Format(" unchanged={0}", unchanged) : "")
            };
            lines.AddRange(effects.Select(e => "- " + e.Line(preview)));
            return string.Join("\n", lines);
        }

        /// <summary>True when no effect changed anything: the write was a no-op on every range.</summary>
        public static bool NothingChanged(List<Effect> effects) => effects.All(e => e.Unchanged);
    }
}
