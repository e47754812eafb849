/*
 * Helpers for editing Word content through dynamic COM objects: one places text before, after or
 * in place of a range, or next to an enclosing table, and another deletes range content unless it
 * is already empty. Small state structs passed by ref collect a capped, de-duplicated list of path
 * lines and a list of property changes that differ from their current values. A probe class finds
 * where a tool call's first range starts and returns an error message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MelnoRia.Core;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        // -----------------------------------------------------------------
        // Word mutate helpers
        // -----------------------------------------------------------------

        private static void _writeRangeText(dynamic range, string text, string position)
        {
            // Any position other than "before", "after", "start" or "end" falls to the default and
            // replaces the range text.
            switch (position)
            {
                case "before":
                    WordRangeMarks.ExcludeTrailing(range);
                    range.InsertBefore(WordRangeMarks.AsNewParagraphBefore(text));
                    break;
                case "after":
                    WordRangeMarks.ExcludeTrailing(range);
                    range.InsertAfter(WordRangeMarks.AsNewParagraphAfter(text));
                    break;
                case "start":
                case "end":
                    {
                        // When a table is returned, start and end put the text as a new paragraph
                        // before or after the whole table instead of replacing the range.
                        object table = WordTargets.TableIfInside(range);
                        if (table != null)
                        {
                            if (position == "start")
                                ((dynamic)table).Range.InsertBefore(
                                    WordRangeMarks.AsNewParagraphBefore(text));
                            else
                                ((dynamic)table).Range.InsertAfter(
                                    WordRangeMarks.AsNewParagraphAfter(text));
                            break;
                        }

                        // With no table found, start and end replace the range text just as the
                        // default does.
                        WordRangeMarks.ExcludeTrailing(range);
                        range.Text = WordRangeMarks.NormalizeParagraphBreaks(text);
                        break;
                    }
                default:
                    WordRangeMarks.ExcludeTrailing(range);
                    range.Text = WordRangeMarks.NormalizeParagraphBreaks(text);
                    break;
            }
        }

        private static void _deleteContent(dynamic range)
        {
            // An empty range returns early, so Delete is never called on it.
            if (WordRangeMarks.IsContentEmpty(range))
                return;
            range.Delete();
        }

        private static string _shorten(string value, int max)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= max) return value;
            // The result can be one character longer than max: _shorten("abcdef", 4) gives
            // "abcd…". Null or empty input is returned unchanged.
            return value.Substring(0, max) + "…";
        }

        private static readonly object _wordComLock = new object();

        private static void _addPathLine(string path, ref PathLineState a)
        {
            // Once lines reaches max, every further path is dropped, new or not. Blank paths are
            // also skipped.
            if (a.lines.Count >= a.max || string.IsNullOrWhiteSpace(path))
                return;

            // A path is listed only the first time the seen set accepts it.
            if (a.seen.Add(path))
                a.lines.Add(path);
        }

        private static void _addIntendedChange(string key, string wanted, ref IntendedChangeState a)
        {
            // A null wanted value means no change was asked for, so nothing is recorded.
            if (wanted == null)
                return;

            string before;
            // A missing key leaves before null, which is compared as is and then stored as an
            // empty string.
            a.before.TryGetValue(key, out before);
            if (!_samePropertyValue(before, wanted))
                a.intended.Add((key, before ?? "", wanted));
        }

        internal sealed class RangeStartProbe
        {
            public dynamic doc;
            public dynamic selection;

            internal (OfficeToolCall Item, int Start, string Error, int Index) Probe(OfficeToolCall item, int index)
            {
                try
                {
                    int start = _firstRangeStart(item, doc, selection);
                    return (item, start, null, index);
                }
                catch (Exception ex)
                {
                    // A failed lookup gives int.MaxValue as its start, along with the exception
                    // message.
                    return (item, int.MaxValue, ex.Message, index);
                }
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private struct PathLineState
        {
            public List<string> lines;
            public int max;
            public HashSet<string> seen;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct IntendedChangeState
        {
            public Dictionary<string, string> before;
            public List<(string Name, string Before, string Wanted)> intended;
        }
    }
}
