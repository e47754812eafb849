/*
 * Clears direct font and paragraph formatting on a Word range through dynamic calls, optionally
 * sparing paragraphs inside tables, and describes a range's background shading as text.
 */
using System;
using System.Collections.Concurrent;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// Office 工具的执行器。
    ///
    /// 这些方法通过 dynamic 访问宿主的对象模型，不会在编译期依赖 Interop.Word / Interop.Excel。
    /// </summary>
    public static partial class OfficeToolExecutor
    {
        private static void _clearDirectFormatting(dynamic range, bool skipTables)
        {
            // With tables present and skipping requested, each paragraph is reset on its own, and
            // only when it lies outside every table.
            if (skipTables && (int)range.Tables.Count > 0)
            {
                int paraCount = (int)range.Paragraphs.Count;
                for (int i = 1; i <= paraCount; i++)
                {
                    dynamic tr = range.Paragraphs.Item(i).Range;
                    if ((int)tr.Tables.Count <= 0)
                    {
                        tr.Font.Reset();
                        tr.ParagraphFormat.Reset();
                    }
                }
                // Returning here skips the whole-range reset, which would also clear table cells.
                return;
            }
            range.Font.Reset();
            range.ParagraphFormat.Reset();
        }

        private static string _describeShading(dynamic range)
        {
            try
            {
                int c = Convert.ToInt32(range.Shading.BackgroundPatternColor);
                // This sentinel colour is reported as "none"; any other value is formatted.
                if (c == unchecked((int)0xFF000000)) return "none";
                return WordFontColor.Format(c);
            }
            catch (Exception)
            {
                // Any exception while reading or converting the colour yields "mixed".
                return "mixed";
            }
        }
    }
}
