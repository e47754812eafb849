/*
 * Formats a Word revision as a one-line summary, reads a table cell's text as a single trimmed
 * line, and writes plain text into a cell after stripping Markdown bold and list markers. Word
 * objects are reached late-bound through dynamic.
 */
using System;
using System.Text.Json;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// LLM 可呼叫的 Word 結構化工具(revision / table / paragraph)。
    /// </summary>
    internal static partial class WordStructureTools
    {
        private static string _revisionState(dynamic doc, int index)
        {
            dynamic r = doc.Revisions.Item(index);
            string author = "";
            // If reading the author throws, the summary shows an empty author.
            try { author = System.Convert.ToString(r.Author) ?? ""; } catch { }
            return string.Format("type={0} [{1}]: {2}",
                Convert.ToInt32(r.Type),
                author,
                _shorten(WordTargets.ReadText(r.Range)));
        }

        private static string _cellText(dynamic table, int row, int col)
        {
            try
            {
                // Cell paragraph marks become spaces; any failure returns an empty string.
                return WordTargets.ReadText(table.Cell(row, col).Range)
                    .Replace("\r", " ").Trim();
            }
            catch { return ""; }
        }

        private static void _setCellText(dynamic table, int row, int col, string text)
        {
            dynamic cellRange = table.Cell(row, col).Range;
            WordRangeMarks.ExcludeTrailing(cellRange);
            cellRange.Text = _plainCellText(text);
        }

        private static string _plainCellText(string text)
        {
            text = (text ?? "").Trim();
            // For example, "**Total**" becomes "Total", and "- **a** b" becomes "a b". A lone "**"
            // fails the length check and is then removed by Replace.
            if (text.StartsWith("**", StringComparison.Ordinal) && text.EndsWith("**", StringComparison.Ordinal) && text.Length >= 4)
                text = text.Substring(2, text.Length - 4).Trim();
            text = text.Replace("**", "");
            if (text.StartsWith("- ", StringComparison.Ordinal))
                text = text.Substring(2).Trim();
            return text;
        }
    }
}
