using System;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// Targeting helpers shared by the Word *ByName* tools: build stable ordinal refs and
    /// tables' content fingerprint.
    /// </summary>
    internal static partial class WordTargets
    {
        /// <summary>Fingerprint of a table: its dimensions (rows x columns) followed by the text of
        /// its first cell.</summary>
        public static string TableFingerprint(dynamic table)
        {
            // An empty head means a missing or unreadable first cell, so the fingerprint still
            // holds the dimensions.
            string head = "";
            // Any failure reading the first cell, such as merged or absent cells, is swallowed so
            // fingerprinting never throws.
            try { head = (string)ReadText(table.Cell(1, 1).Range); } catch (Exception) { }
            return string.Format("{0}x{1}:{2}",
                (int)table.Rows.Count, (int)table.Columns.Count, head);
        }

        /// <summary>Build an ordinal ref for a node from its kind, 1-based index within its kind, and
        /// a textual cue (first-text tag).</summary>
        public static string OrdinalRef(string kind, int index, string text)
        {
            // Example: kind "p", index 3 gives "p3@" followed by the text's tag.
            return kind + index + "@" + Tag(text);
        }
    }
}
