/*
 * Builds one-line text summaries of the Word hyperlink or comment at a given index, reading their
 * properties through late-bound COM calls and shortening the visible text with _shorten.
 */
using System;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// Word OLE 文档结构扫描工具（超链接 / 批注）。
    /// </summary>
    internal static partial class WordStructureTools
    {
        // ── 超链接 ────────────────────────────────────────────────────────────
        private static string _linkState(dynamic doc, int index)
        {
            dynamic link = doc.Hyperlinks.Item(index);
            // Address and SubAddress are joined by '#', so a link without a subaddress still ends
            // in '#'.
            return string.Format("text={0} ", _shorten(Convert.ToString(link.TextToDisplay) ?? "")) +
                   string.Format("-> {0}#{1}", Convert.ToString(link.Address), Convert.ToString(link.SubAddress));
        }

        // ── 批注 ──────────────────────────────────────────────────────────────
        private static string _commentState(dynamic doc, int index)
        {
            dynamic comment = doc.Comments.Item(index);
            string author = "";
            // A failing property read leaves author empty and done false instead of aborting the
            // summary.
            try { author = Convert.ToString(comment.Author) ?? ""; } catch { }
            bool done = false;
            try { done = Convert.ToBoolean(comment.Done); } catch { }
            return string.Format("[{0}] done={1}: {2}", author, done, _shorten(WordTargets.ReadText(comment.Range)));
        }
    }
}
