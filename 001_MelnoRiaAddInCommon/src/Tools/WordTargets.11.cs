/*
 * Builds short text labels for parts of a Word document through late-bound COM calls: a one-line
 * table summary, a range's style name, and its list kind and level, with fallbacks when a read
 * fails.
 */
using System;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordTargets
    {
        public static string TableListLine(dynamic doc, int omIndex, int liveIndex)
        {
            // omIndex selects the table and is passed on to TableAnchor, while liveIndex is only
            // printed.
            var tbl = doc.Tables.Item(omIndex);
            int rows = (int)tbl.Rows.Count;
            int cols = (int)tbl.Columns.Count;
            string first = (string)FirstNonEmptyCell(tbl);
            // A 3-row, 2-column table yields "index=5 <anchor>: 3x2 first=…", with the first cell
            // text cut to 40 characters.
            return string.Format("index={0} {1}: {2}x{3} first={4}",
                liveIndex,
                TableAnchor(doc, omIndex, liveIndex),
                rows, cols,
                Shorten(first, 40));
        }

        public static string StyleName(dynamic range)
        {
            // A null name gives "unknown"; any exception while reading gives "mixed".
            try { return (string)(Convert.ToString(range.Style.NameLocal) ?? "unknown"); }
            catch (Exception) { return "mixed"; }
        }

        public static string ListLabel(dynamic range)
        {
            try
            {
                int lt = Convert.ToInt32(range.ListFormat.ListType);
                if (lt == 0) return "-";
                int lvl = Convert.ToInt32(range.ListFormat.ListLevelNumber);
                // List types 2 and 6 are labelled bullets and every other nonzero type numbered,
                // so type 2 at level 1 gives "bullet L1".
                string kind = (lt == 2 || lt == 6) ? "bullet" : "number";
                return kind + " L" + lvl.ToString();
            }
            catch (Exception) { return "-"; }
        }
    }
}
