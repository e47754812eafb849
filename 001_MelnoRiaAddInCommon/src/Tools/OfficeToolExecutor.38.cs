/*
 * Reads slide text through late-bound COM calls: one helper returns the title placeholder's text,
 * the other joins every non-blank text frame. Both swallow errors and fall back to an empty
 * string.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        /// <summary>
        /// 从 PowerPoint 幻灯片对象中提取标题文字
        /// 遍历所有形状，找到有 TextFrame 且 PlaceholderFormat.Type == ppPlaceholderTitle 的
        /// </summary>
        private static string _powerpointSlideTitle(dynamic slide)
        {
            try
            {
                foreach (dynamic shape in slide.Shapes)
                {
                    // Office reports true as -1, so only shapes with a text frame are read.
                    if ((int)shape.HasTextFrame == -1)
                    {
                        // Reading PlaceholderFormat on a non-placeholder shape can throw; this
                        // catch skips that shape and moves on.
                        try
                        {
                            // ppPlaceholderTitle = 1
                            if ((int)shape.PlaceholderFormat.Type == 1)
                            {
                                // The first title shape found wins.
                                return Convert.ToString(shape.TextFrame.TextRange.Text) ?? "";
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// 从 PowerPoint 幻灯片对象中提取所有文字
        /// 遍历所有有 TextFrame 的形状，收集非空文本
        /// </summary>
        private static string _powerpointSlideText(dynamic slide)
        {
            var texts = new List<string>();
            // An error on any shape ends the loop, but texts gathered before it are still
            // returned.
            try
            {
                foreach (dynamic shape in slide.Shapes)
                {
                    if ((int)shape.HasTextFrame == -1)
                    {
                        string txt = Convert.ToString(shape.TextFrame.TextRange.Text) ?? "";
                        if (!string.IsNullOrWhiteSpace(txt))
                        {
                            texts.Add(txt.Trim());
                        }
                    }
                }
            }
            catch { }
            // For example, "Title " and " Body" give "Title\nBody"; no texts give "".
            return string.Join("\n", texts);
        }
    }
}
