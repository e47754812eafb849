/*
 * Builds short text anchors for Word body paragraphs and tables through late-bound dynamic calls.
 * Paragraph and table anchors read range text with ReadText and pass it to WordAnchors, capped at
 * QuoteChars characters. A table whose first cell is blank or unreadable gets a positional "table
 * N" label instead. Tag turns normalized text into a four-digit hex token.
 */
using System;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// Word 환경에서 본문 단락과 표의 앵커 토큰을 만드는 헬퍼.
    /// </summary>
    internal static partial class WordTargets
    {
        // 토큰은 본문 텍스트 기반 deterministic hash (FNV-1a 하위 16비트, 4자 16진수).

        public const string LineHeader =
            "find≈quote | container | style | list | text";

        public const string LineHeaderWithFormat =
            "find≈quote | container | style | list | fmt | text";

        public const int QuoteChars = 48;

        /// <summary>
        /// Runs FNV-1a over the UTF-16 chars of the normalized text and keeps only the low 16 bits,
        /// so different texts can share a tag. x4 pads with zeros, so 0x00A3 becomes "00a3".
        /// </summary>
        public static string Tag(string text)
        {
            string s = Normalize(text);
            uint h = 2166136261;
            foreach (char c in s)
            {
                h = (h ^ c) * 16777619;
            }
            return (h & 0xFFFF).ToString("x4");
        }

        public static string Normalize(string text) => WordAnchors.Normalize(text);

        public static string Shorten(string value, int max) => WordAnchors.Shorten(value, max);

        // ----- 본문 단락 -----
        public static string ParagraphAnchor(dynamic doc, int index)
        {
            string text = ReadText(doc.Paragraphs.Item(index).Range);
            return WordAnchors.FindLabel(text, QuoteChars);
        }

        // ----- 표 -----
        // liveIndex: >0 이면 사전 산출 값(1-based) 재사용. 호출 N회에서 표 재열거 O(N²) → O(N) 단축.
        public static string TableAnchor(dynamic doc, int omIndex, int liveIndex = 0)
        {
            dynamic table = doc.Tables.Item(omIndex);
            string quote = "";
            try
            {
                // Any exception from reading cell (1,1) is swallowed. The quote then stays empty,
                // so the positional fallback below is used.
                quote = ReadText(table.Cell(1, 1).Range);
            }
            catch { }

            if (String.IsNullOrWhiteSpace(quote))
            {
                // The slow live ordinal is computed only when the caller passed none and the
                // fallback is actually needed.
                if (liveIndex <= 0)
                {
                    liveIndex = LiveTableOrdinal(doc, omIndex); // fallback: 느린 경로
                }
                quote = string.Format("table {0}", liveIndex);
            }

            return WordAnchors.InLabel(quote, QuoteChars);
        }

        public static string FirstNonEmptyCell(dynamic table, int maxRows = 8, int maxCols = 12)
        {
            int rows = (int)table.Rows.Count;
            int cols = (int)table.Columns.Count;

            // Scans row by row, by default only the first 8 rows and 12 columns. Cells that throw
            // are skipped and the scan goes on.
            for (int r = 1; r <= Math.Min(rows, maxRows); r++)
            {
                for (int c = 1; c <= Math.Min(cols, maxCols); c++)
                {
                    try
                    {
                        string text = Normalize(ReadText(table.Cell(r, c).Range));
                        if (text.Length > 0)
                        {
                            return text;
                        }
                    }
                    catch { }
                }
            }
            // Returned when every scanned cell is unreadable or empty after normalization.
            return "";
        }

    }
}
