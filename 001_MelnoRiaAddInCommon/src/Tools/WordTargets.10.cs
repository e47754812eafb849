/*
 * Builds one-line, pipe-separated descriptions of Word paragraphs or ranges: a shortened
 * normalized find quote with occurrence hint and table container, then style, list label, optional
 * character formatting and text cut to maxChars. ParagraphLine looks up a paragraph's range by
 * index and delegates to ParagraphLineFor; RangeLine always includes formatting.
 */
namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordTargets
    {
        /// <param name="index">Word paragraph-order index (Range.Paragraphs ordinal).</param>
        /// <param name="withFormat">Include non-style manual-formatting summary. Default
        /// off.</param>
        public static string ParagraphLine(dynamic doc, int index,
            WordTableSpans spans, int maxChars, string occurrenceHint = "",
            bool withFormat = false)
        {
            dynamic paragraph = doc.Paragraphs.Item(index).Range;
            return ParagraphLineFor(paragraph, index, spans, maxChars,
                occurrenceHint, withFormat);
        }

        public static string ParagraphLineFor(dynamic range, int index,
            WordTableSpans spans, int maxChars, string occurrenceHint = "",
            bool withFormat = false)
        {
            string text = ReadText(range);
            // The trailing " | " is carried inside fmt, so with formatting off no empty column
            // appears.
            string fmt = withFormat
                ? string.Format("{0} | ", WordFormatFacts.CharacterSummary(range))
                : "";
            // The quote is cut to QuoteChars independently of maxChars, and occurrenceHint is
            // appended with no separator.
            string head = string.Format("find≈{0}{1} | {2} ",
                Shorten(Normalize(text), QuoteChars), occurrenceHint,
                spans.Container(range));
            return head + string.Format("| {0} | {1} | {2}{3}",
                StyleName(range),
                ListLabel(range),
                fmt,
                Shorten(text, maxChars));
        }

        public static string RangeLine(dynamic range, WordTableSpans spans,
            int maxChars, string occurrenceHint = "")
        {
            string text = ReadText(range);
            string head = string.Format("find≈{0}{1} | {2} ",
                Shorten(Normalize(text), QuoteChars), occurrenceHint,
                spans.Container(range));
            // Unlike ParagraphLineFor, the formatting column is always present here.
            return head + string.Format("| {0} | {1} | {2} ",
                StyleName(range),
                ListLabel(range),
                WordFormatFacts.CharacterSummary(range))
                + "| " + Shorten(text, maxChars);
        }
    }
}
