using System;
using System.Collections.Generic;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// Word Track-Changes deletion spans in a document, snapshotted ONCE per operation.
    ///
    /// In Final view a deleted range contributes NOTHING to Range.Text, so the deleted prose is
    /// invisible to the read pipeline. Callers use this map to recognise such ranges.
    ///
    /// The snapshot reflects the document at the time it was read. Never reuse one map across mutations.
    /// </summary>
    internal sealed class WordRevisionMap
    {
        /// <summary>Word's wdRevisionDelete value (1=Insert, 2=Delete); compared raw to avoid a hard
        /// dependency on the Word interop enum type.</summary>
        public const int TypeDelete = 2;

        private readonly List<(int Start, int End)> _mergedDeletes;

        /// <summary>
        /// One shared empty map, returned whenever a document has no revisions, which avoids
        /// allocating a new one.
        /// </summary>
        public static WordRevisionMap None { get; } = new WordRevisionMap(Array.Empty<(int, int)>());
        public int DeleteSpanCount { get; }
        public bool HasDeletes => _mergedDeletes.Count > 0;
        /// <summary>
        /// Merged spans are sorted by Start and never overlap, so the last one has the greatest
        /// End; this is 0 when there are no deletions.
        /// </summary>
        public int LastDeleteEnd => _mergedDeletes.Count == 0 ? 0 : _mergedDeletes[_mergedDeletes.Count - 1].End;

        public WordRevisionMap(IReadOnlyList<(int Start, int End)> deleteSpans)
        {
            _mergedDeletes = Merge(deleteSpans);
            // Counts the raw spans passed in, so after merging it can be larger than the number of
            // covering spans.
            DeleteSpanCount = deleteSpans.Count;
        }

        /// <summary>Snapshot every deletion span in the document. A COM read — call once per operation.</summary>
        public static WordRevisionMap Read(dynamic doc)
        {
            // Revision indexes are 1-based in the COM collection, hence the loop from 1 to count
            // inclusive.
            int count = Convert.ToInt32(doc.Revisions.Count);
            if (count == 0) return None;

            var spans = new List<(int, int)>(count);
            for (int i = 1; i <= count; i++)
            {
                dynamic revision = doc.Revisions.Item(i);
                // Only deletion revisions are recorded.
                if (Convert.ToInt32(revision.Type) != TypeDelete) continue;
                dynamic range = revision.Range;
                int start = Convert.ToInt32(range.Start);
                int end = Convert.ToInt32(range.End);
                // Zero-length deletion ranges are dropped, so they never enter the merge.
                if (end > start) spans.Add((start, end));
            }
            return new WordRevisionMap(spans);
        }

        /// <summary>True when the range lies wholly inside one deletion span.</summary>
        public static bool IsDeleted(dynamic range)
        {
            int start = Convert.ToInt32(range.Start);
            int end = Convert.ToInt32(range.End);

            dynamic revisions = range.Revisions;
            int count = Convert.ToInt32(revisions.Count);
            if (count == 0) return false;
            var innermost = new List<(int, int)>(count);
            for (int i = 1; i <= count; i++)
            {
                dynamic revision = revisions.Item(i);
                if (Convert.ToInt32(revision.Type) != TypeDelete) continue;
                dynamic span = revision.Range;
                innermost.Add((Convert.ToInt32(span.Start), Convert.ToInt32(span.End)));
            }
            // Builds a throwaway map from only the revisions Word reports for this range, so
            // overlapping deletions are merged before the containment test.
            return new WordRevisionMap(innermost).Covers(start, end);
        }

        /// <summary>True when [start,end) lies wholly inside one merged deletion span.</summary>
        public bool Covers(dynamic range) => Covers(Convert.ToInt32(range.Start), Convert.ToInt32(range.End));

        public bool Covers(int start, int end)
        {
            // Reversed ranges throw rather than returning false.
            if (end < start) throw new ArgumentException(
                $"Range end {end} is before start {start}.", nameof(end));
            if (_mergedDeletes.Count == 0) return false;
            // An empty range is a caret position. It counts as deleted only if it sits before the
            // end of a span, so a caret at a span's End is not inside it.
            if (end == start)
            {
                foreach (var d in _mergedDeletes)
                    if (d.Start <= start && start < d.End) return true;
                return false;
            }
            // A range that straddles two separate merged spans with live text between them is not
            // covered.
            foreach (var d in _mergedDeletes)
                if (d.Start <= start && d.End >= end) return true;
            return false;
        }

        /// <summary>Reject an anchor range that is Revision-deleted. Such a range is empty in Range.Text
        /// under Final view.</summary>
        public static void RejectIfDeleted(dynamic range)
        {
            if (!IsDeleted(range)) return;
            throw OfficeToolArgumentException.ForRule(
                "REVISION_DELETED",
                "This range is Track-Changes deletion markup (hidden in Final view). Reads omit it. Do not "
                + "delete, convert or rewrite it.");
        }

        /// <summary>Accept every deletion span nested inside the range.</summary>
        public static void AcceptDeletes(dynamic range)
        {
            dynamic revisions = range.Revisions;
            int count = Convert.ToInt32(revisions.Count);
            // Walks from the last revision down to the first, so accepting one only changes
            // indexes that have already been visited.
            while (count > 0)
            {
                dynamic revision = revisions.Item(count);
                if (Convert.ToInt32(revision.Type) == TypeDelete) revision.Accept();
                count -= 1;
            }
        }

        /// <summary>Coalesce overlapping or touching spans into sorted covering spans.</summary>
        public static List<(int Start, int End)> Merge(IReadOnlyList<(int Start, int End)> spans)
        {
            if (spans.Count == 0) return new List<(int, int)>();
            // Sorting by Start makes one forward pass enough, because each span can only overlap
            // the last merged span.
            var sorted = spans.OrderBy(span => span.Start).ThenBy(span => span.End).ToList();
            var merged = new List<(int Start, int End)> { sorted[0] };
            for (int i = 1; i < sorted.Count; i++)
            {
                var last = merged[merged.Count - 1];
                (int start, int end) = sorted[i];
                // Touching spans merge as well: (5,10) and (10,14) become (5,14), so a range
                // crossing 10 counts as covered.
                if (start <= last.End) merged[merged.Count - 1] = (last.Start, Math.Max(last.End, end));
                else merged.Add((start, end));
            }
            return merged;
        }
    }
}
