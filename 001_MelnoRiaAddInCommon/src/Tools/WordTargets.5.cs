using System;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordTargets
    {
        private static object _documentStart(dynamic doc)
        {
            dynamic anchor = WordRevisionMap.Read(doc);
            object start = _firstLiveParagraphRange(doc, anchor);
            if (start != null)
            {
                dynamic range = ((dynamic)start).Duplicate;
                range.Collapse(1);
                return _outsideTable(range, preferAfter: false);
            }
            return _afterDeletedMarkup(doc, anchor);
        }

        private static object _documentEnd(dynamic doc)
        {
            dynamic anchor = WordRevisionMap.Read(doc);
            object end = _lastLiveParagraphRange(doc, anchor);
            if (end != null)
            {
                dynamic range = ((dynamic)end).Duplicate;
                range.Collapse(0);
                return _outsideTable(range, preferAfter: true);
            }
            return _afterDeletedMarkup(doc, anchor);
        }

        private static object _firstLiveParagraphRange(dynamic doc, WordRevisionMap map)
        {
            int count = (int)doc.Paragraphs.Count;
            for (int i = 1; i <= count; i++)
            {
                dynamic range = doc.Paragraphs.Item(i).Range;
                if (!map.Covers(range)) return range;
            }
            return null;
        }
    }
}
