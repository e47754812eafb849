/*
 * Tallies several kinds of objects in a Word document, pairing each kind name with a count and a
 * prefix string. Tables are counted through WordTargets.LiveTableIndexes, while every other kind
 * goes through _liveCount, and all of them use the same WordRevisionMap.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class OfficeDigests
    {
        /// <summary>
        /// Returns nine entries in a fixed order, tables first and content controls last. Because
        /// doc is dynamic, each member it reaches is resolved only at run time.
        /// </summary>
        private static List<(string kind, int count, string prefix)> _wordObjectKinds(dynamic doc, WordRevisionMap map)
        {
            var result = new List<(string kind, int count, string prefix)>();
            result.Add(("tables", WordTargets.LiveTableIndexes(doc, map).Count, "word_table"));
            // The first lambda reads the collection size. The second maps an index to the range,
            // anchor, scope, reference or result that locates that item, and _liveCount receives
            // it along with map.
            result.Add(("images", _liveCount(() => (int)doc.InlineShapes.Count, i => doc.InlineShapes.Item(i).Range, map), "word_image"));
            result.Add(("shapes", _liveCount(() => (int)doc.Shapes.Count, i => doc.Shapes.Item(i).Anchor, map), "word_shape"));
            result.Add(("comments", _liveCount(() => (int)doc.Comments.Count, i => doc.Comments.Item(i).Scope, map), "word_comment"));
            result.Add(("footnotes", _liveCount(() => (int)doc.Footnotes.Count, i => doc.Footnotes.Item(i).Reference, map), "word_footnote"));
            result.Add(("fields", _liveCount(() => (int)doc.Fields.Count, i => doc.Fields.Item(i).Result, map), "word_field"));
            result.Add(("bookmarks", _liveCount(() => (int)doc.Bookmarks.Count, i => doc.Bookmarks.Item(i).Range, map), "word_bookmark"));
            result.Add(("hyperlinks", _liveCount(() => (int)doc.Hyperlinks.Count, i => doc.Hyperlinks.Item(i).Range, map), "word_hyperlink"));
            result.Add(("contentControls", _liveCount(() => (int)doc.ContentControls.Count, i => doc.ContentControls.Item(i).Range, map), "word_content"));
            return result;
        }
    }
}
