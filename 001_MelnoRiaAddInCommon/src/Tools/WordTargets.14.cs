/*
 * Returns a Word paragraph's range by number, using a range cached by the current paragraph index
 * when available, else querying the document through late binding.
 */
using MelnoRia.AddIn.Common.Tools;
using System;
using System.IO.Compression;
using System.Windows.Forms;
using MelnoRia.Core;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordTargets
    {
        private static object _paragraphRange(object doc, int paragraphNumber)
        {
            WordParagraphIndex ParagraphIndex = WordParagraphIndex.Current;
            if (ParagraphIndex != null && ParagraphIndex.TryRange(paragraphNumber, out object cachedRange))
            {
                return cachedRange;
            }

            // Reached when no index is active or it has no entry for this number; Word's
            // Paragraphs collection is 1-based.
            return ((dynamic)doc).Paragraphs.Item(paragraphNumber).Range;
        }
    }
}
