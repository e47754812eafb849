/*
 * Collects the headers of each section that are not linked to the previous one, then deletes the
 * shapes in them that pass the watermark check and returns how many were deleted.
 */
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        private static List<_WatermarkHeader> _watermarkHeaders(dynamic doc)
        {
            var result = new List<_WatermarkHeader>();
            int sectionCount = (int)doc.Sections.Count;
            for (int s = 1; s <= sectionCount; s++)
            {
                dynamic section = doc.Sections[s];
                // Word header indices 1 to 3 are the primary, first-page and even-page headers.
                for (int hIdx = 1; hIdx <= 3; hIdx++)
                {
                    dynamic header = section.Headers[hIdx];
                    bool linked = false;
                    // Section 1 is never treated as linked. If the read throws, the header is kept
                    // as unlinked, so linked headers are skipped and their shared content is
                    // handled once.
                    try { linked = s > 1 && (bool)header.LinkToPrevious; } catch { /* COM read of LinkToPrevious may fail on certain section states */ }
                    if (!linked) result.Add(new _WatermarkHeader(s, hIdx, header));
                }
            }
            return result;
        }

        private static int _deleteWatermarks(dynamic doc)
        {
            int count = 0;
            foreach (dynamic hdr in _watermarkHeaders(doc))
            {
                dynamic header = hdr.Header;
                // Shapes are collected first and deleted afterward so the Shapes collection is not
                // changed while it is being enumerated.
                var toDelete = new List<object>();
                foreach (dynamic shape in header.Shapes)
                {
                    if (_isWatermarkShape(shape)) toDelete.Add(shape);
                }
                foreach (var shape in toDelete)
                {
                    ((dynamic)shape).Delete();
                    count++;
                }
            }
            return count;
        }
    }
}
