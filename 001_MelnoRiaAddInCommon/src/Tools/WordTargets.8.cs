using System;
using MelnoRia.Core;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// Locate a Word paragraph: by 1-based index in the read numbering, or
    /// by searching the read text. For a search, the first paragraph of
    /// the first hit is used.
    /// </summary>
    internal static partial class WordTargets
    {
        public static dynamic RequireParagraph(dynamic doc, OfficeToolTarget target)
        {
            if (target.Kind == "find")
            {
                var hits = _resolveAnchor(
                    doc, target, "paragraph", new[] { "p" });
                // Only the first hit is used, and only its first paragraph.
                return hits[0].Paragraphs.Item(1);
            }

            // Word paragraph collections are 1-based, so valid indexes run from 1 to Count; an
            // index of 0 or above Count is rejected before Item is called.
            int count = (int)doc.Paragraphs.Count;
            if (target.Index < 1 || target.Index > count)
            {
                throw OfficeToolArgumentException.ForRule(
                    "REF_FROM_READ",
                    "Address points at paragraph " + target.Index +
                        ", but the document has " + count + ". " +
                        "Search again with find=.");
            }

            dynamic para = doc.Paragraphs.Item(target.Index);
            // An empty tag skips verification, so a bare index is accepted without checking the
            // paragraph's text.
            if (target.Tag.Length > 0)
            {
                _verifyTag(
                    target.Tag, ReadText(para.Range), target.Raw,
                    "paragraph " + target.Index);
            }
            return para;
        }
    }
}
