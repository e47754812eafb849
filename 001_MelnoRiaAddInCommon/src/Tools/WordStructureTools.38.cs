/*
 * Helpers for a static partial class that works with Word objects through late-bound dynamic
 * calls. One writes range text without overwriting a trailing paragraph or cell mark, one lists
 * bookmark names or heading paragraphs as cross-reference targets, and one flattens text into a
 * one-line preview used by that listing. A small immutable class holds a section number, a kind
 * number and a header object.
 */
using System;
using System.Collections.Generic;
using MelnoRia.Core;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        #region Helpers

        // Writes text into a range while preserving a trailing paragraph mark.
        private static void _setRangeTextKeepMark(dynamic range, string text)
        {
            string old = Convert.ToString(range.Text) ?? "";
            if (old.EndsWith("\r", StringComparison.Ordinal) || old.EndsWith("\a", StringComparison.Ordinal))
            {
                int start = (int)range.Start;
                int end = (int)range.End;
                // Only when the range is non-empty is the end moved back one character, so the
                // mark stays outside the replaced text.
                if (end > start)
                {
                    range.SetRange(start, end - 1);
                }
            }
            range.Text = text ?? "";
        }

        /// <summary>
        /// The output starts with a "kind=" line, followed by at most maxResults entries. In the
        /// bookmark branch the limit is checked after adding, so a maxResults of zero still yields
        /// one name.
        /// </summary>
        private static string _listCrossRefTargets(dynamic doc, string kind, int maxResults)
        {
            List<string> lines = new List<string>();
            lines.Add("kind=" + kind);
            if (kind == "bookmark")
            {
                int n = 0;
                foreach (dynamic b in doc.Bookmarks)
                {
                    n++;
                    lines.Add(string.Format("{0}", Convert.ToString(b.Name)));
                    if (n >= maxResults)
                    {
                        break;
                    }
                }

                return string.Join("\n", lines);
            }

            if (kind == "heading")
            {
                int hits = 0;
                int i = 1;
                // Paragraphs are indexed from 1, so the loop runs up to and including Count.
                while (i <= (int)doc.Paragraphs.Count && hits < maxResults)
                {
                    dynamic para = doc.Paragraphs[i];
                    string style = "";
                    // If the style cannot be read, the style name stays empty and the paragraph is
                    // skipped.
                    try
                    {
                        style = Convert.ToString(para.get_Style().NameLocal) ?? "";
                    }
                    catch
                    {
                    }

                    // A case-insensitive substring test matches English or German heading style
                    // names, such as "Heading 2".
                    if (style.IndexOf("Heading", StringComparison.OrdinalIgnoreCase) >= 0
                        || style.IndexOf("Überschrift", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        hits++;
                        lines.Add(string.Format("p{0} [{1}]: {2}", i, style, _shorten(WordTargets.ReadText(para.Range))));
                    }

                    i++;
                }

                return string.Join("\n", lines);
            }

            lines.Add("(list targets via word_caption / word_footnote / word_bookmark for other kinds)");
            return string.Join("\n", lines);
        }

        private static string _shorten(string value)
        {
            if (value == null)
            {
                value = "";
            }

            // Line breaks become spaces before trimming, so "\rTitle\n" becomes "Title".
            value = value.Replace("\r", " ").Replace("\n", " ").Trim();
            if (value.Length > PreviewChars)
            {
                // The truncated result is exactly PreviewChars long, counting the ellipsis.
                return value.Substring(0, PreviewChars - 1) + "…";
            }

            return value;
        }

        #endregion

        private sealed class _WatermarkHeader
        {
            internal readonly int Section;
            internal readonly int Kind;
            internal readonly object Header;

            internal _WatermarkHeader(int section, int kind, object header)
            {
                Section = section;
                Kind = kind;
                Header = header;
            }
        }
    }
}
