/*
 * Finds insertion points in a Word document relative to tracked deletions held in the revision
 * map.
 */
using System;
using System.IO.Compression;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordTargets
    {
        private static object _afterDeletedMarkup(dynamic doc, WordRevisionMap map)
        {
            if (!map.HasDeletes)
            {
                // Collapse(0) collapses to the end, so with no deletes the result is an empty
                // range at the document's end.
                dynamic d = doc.Content.Duplicate;
                d.Collapse(0);
                return d;
            }
            int last = map.LastDeleteEnd;
            return doc.Range(last, last);
        }

        private static object _lastLiveParagraphRange(dynamic doc, WordRevisionMap map)
        {
            int count = (int)doc.Paragraphs.Count;
            // Walks backward so the last paragraph the map does not cover is returned, or null
            // when the map covers every paragraph.
            for (int i = count; i >= 1; i--)
            {
                dynamic para = doc.Paragraphs.Item(i).Range;
                if (!map.Covers(para)) return para;
            }
            return null;
        }
    }
}
