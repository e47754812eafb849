using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools {
    /// <summary>
    /// Per-document digests of objects the plain-text view can NOT reach.
    /// </summary>
    internal static partial class OfficeDigests {
        /// <summary>
        /// Any COM failure reading a count is treated as zero objects.
        /// </summary>
        private static int _count(Func<int> read) { try { return read(); } catch { return 0; } }

        private static int _liveCount(Func<int> countOf, Func<int, object> rangeOf, WordRevisionMap map) {
            try { return WordTargets.LiveIndexes(countOf(), rangeOf, map).Count; } catch { return 0; }
        }

        // Kinds of objects whose whole range is deletion-revision text. Their counts
        // come from the same WordRevisionMap used for the rest of the read, so the
        // hidden counts and the revision ids describe the same objects.
        private static List<string> _revisionDeletedKinds(dynamic doc, WordRevisionMap map, int hiddenParas, int hiddenTables) {
            var parts = new List<string>();
            if (hiddenParas > 0) parts.Add($"paragraphs={hiddenParas}");
            if (hiddenTables > 0) parts.Add($"tables={hiddenTables}");
            _addHidden(parts, "images", () => (int)doc.InlineShapes.Count, i => doc.InlineShapes.Item(i).Range, map);
            // Shapes are located by their anchor range, not by the shape's own extent.
            _addHidden(parts, "shapes", () => (int)doc.Shapes.Count, i => doc.Shapes.Item(i).Anchor, map);
            // Fields are tested by their result range.
            _addHidden(parts, "fields", () => (int)doc.Fields.Count, i => doc.Fields.Item(i).Result, map);
            _addHidden(parts, "hyperlinks", () => (int)doc.Hyperlinks.Count, i => doc.Hyperlinks.Item(i).Range, map);
            return parts;
        }

        private static void _addHidden(List<string> parts, string kind, Func<int> countOf, Func<int, object> rangeOf, WordRevisionMap map) {
            // Hidden = total minus objects still live under the map, e.g. 5 fields with 3 live
            // gives fields=2. If the live read throws it yields 0, so the whole total counts as
            // hidden; if the total read throws, the result is negative and nothing is added.
            int hidden = _count(countOf) - _liveCount(countOf, rangeOf, map);
            if (hidden > 0) parts.Add($"{kind}={hidden}");
        }
    }
}
