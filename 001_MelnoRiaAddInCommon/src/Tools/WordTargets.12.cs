/*
 * Reads Word ranges and documents through late-bound calls: checks whether a range lies in a
 * table, gets that table, and returns range or paragraph text with trailing markers removed.
 */
using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordTargets
    {
        public static bool IsInsideTable(dynamic range)
        {
            try
            {
                // Any nonzero Information[12] result counts as inside; if the late-bound call
                // throws, the range counts as outside.
                return Convert.ToInt32(range.Information[12]) != 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The first table holding the range, or null when the range is outside any table.</summary>
        public static object TableIfInside(dynamic range)
        {
            // The count check ensures Item(1) below has a table to return.
            if (!IsInsideTable(range) || Convert.ToInt32(range.Tables.Count) < 1) return null;
            return range.Tables.Item(1);
        }

        public static string ReadText(dynamic range)
        {
            // Null text becomes empty; only trailing \r, \n and \a are removed, so "A\r\a" yields
            // "A".
            return (Convert.ToString(range.Text) ?? "").TrimEnd(new char[]
            {
                '\r',
                '\n',
                '\a'
            });
        }

        public static List<string> ReadParagraphTexts(dynamic doc)
        {
            dynamic paragraphIndex = WordParagraphIndex.For(doc);
            // Copies AlignedTexts into a new list that the caller may change.
            return new List<string>(paragraphIndex.AlignedTexts);
        }
    }
}
