/*
 * Builds short text digests of PowerPoint slides through late-bound COM calls on dynamic objects.
 * _powerpointSlideLine turns one slide into a single summary line, and _powerpointCountShapes adds
 * that slide's shape kinds to totals held by the caller. Every COM access sits in its own
 * try/catch, so a failing property skips that shape or keeps a default instead of aborting the
 * digest.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class OfficeDigests
    {
        /// <summary>
        /// Returns a line such as "s3 title=Intro placeholders=title,body hasNotes=true", with the
        /// index printed as given and placeholder kinds listed once each in first-seen order.
        /// </summary>
        private static string _powerpointSlideLine(int index, object slide)
        {
            string title = "";
            List<string> placeholders = new List<string>();
            bool hasNotes = false;
            try
            {
                foreach (dynamic shape in ((IEnumerable)((dynamic)slide).Shapes))
                {
                    try
                    {
                        // The value -1 is the COM true value; a shape with no text frame, or whose
                        // property throws, is skipped entirely.
                        if ((int)shape.HasTextFrame != -1) continue;
                    }
                    catch { continue; }

                    int pType = -1;
                    // pType stays -1 for non-placeholders or on failure, which sends the shape to
                    // the plain-text branch.
                    try { pType = (int)shape.PlaceholderFormat.Type; } catch { }
                    string text = "";
                    try { text = Convert.ToString(shape.TextFrame.TextRange.Text) ?? ""; } catch { }
                    if (pType == 1)
                    {
                        // When several title placeholders exist, the last one's text wins.
                        title = text.Trim();
                        if (!placeholders.Contains("title")) placeholders.Add("title");
                    }
                    else if (pType == 2)
                    {
                        if (!placeholders.Contains("body")) placeholders.Add("body");
                    }
                    else if (pType > 0)
                    {
                        string phName = SheetStructure.PlaceholderName(pType);
                        if (!placeholders.Contains(phName)) placeholders.Add(phName);
                    }
                    else if (!string.IsNullOrWhiteSpace(text) && !placeholders.Contains("text"))
                    {
                        placeholders.Add("text");
                    }
                }
            }
            catch { }
            try
            {
                // Reads the notes page's second shape; any failure leaves hasNotes false.
                hasNotes = !string.IsNullOrWhiteSpace(Convert.ToString(((dynamic)slide).NotesPage.Shapes.Item(2).TextFrame.TextRange.Text) ?? "");
            }
            catch { }
            string phList = placeholders.Count == 0 ? "-" : string.Join(",", placeholders);
            string t = string.IsNullOrWhiteSpace(title) ? "(no title)" : _shorten(title, 80);
            return string.Format("s{0} title={1} placeholders={2} hasNotes={3}",
                index, t, phList, hasNotes.ToString().ToLowerInvariant());
        }

        /// <summary>
        /// Counters are ref parameters, so totals accumulate across calls, and each shape lands in
        /// at most one category: table, then chart, then type code.
        /// </summary>
        private static void _powerpointCountShapes(object slide, ref int tables, ref int charts, ref int pictures, ref int drawings)
        {
            try
            {
                foreach (dynamic shape in ((IEnumerable)((dynamic)slide).Shapes))
                {
                    // continue stops a table shape from also being counted by the later checks.
                    try { if ((int)shape.HasTable == -1) { tables += 1; continue; } } catch { }
                    try { if ((int)shape.HasChart == -1) { charts += 1; continue; } } catch { }
                    try
                    {
                        int type = (int)shape.Type;
                        if (type == 13 || type == 11) { pictures += 1; }
                        else if (type == 1 || type == 5 || type == 9 || type == 15) { drawings += 1; }
                    }
                    catch { }
                }
            }
            catch { }
        }

        private static string _safe(object value)
        {
            return Convert.ToString(value) ?? "";
        }

        private static string _bool(object value)
        {
            // A value that cannot be converted yields "false" instead of throwing.
            try { return Convert.ToBoolean(value).ToString().ToLowerInvariant(); } catch { return "false"; }
        }

        private static string _shorten(string value, int max)
        {
            // Line breaks become spaces before the length check, so an 85-character title with max
            // 80 keeps 80 characters plus an ellipsis.
            value = value.Replace("\r", " ").Replace("\n", " ").Trim();
            return value.Length <= max ? value : value.Substring(0, max) + "…";
        }
    }
}
