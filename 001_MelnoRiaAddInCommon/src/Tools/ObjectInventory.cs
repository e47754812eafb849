using System.Collections.Generic;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>The one-line object inventory the Word, sheet and slide digests share.</summary>
    internal static class ObjectInventory
    {
        /// <summary>
        /// The kinds present, in the order given, as "kind=count (tool)" joined by ", ", e.g.
        /// "tables=2 (word_table), comments=1 (word_comment)"; kinds counted 0 are left out, and
        /// with none present the line is emptyNote.
        /// </summary>
        public static string Line(IEnumerable<(string, int, string)> kinds, string emptyNote)
        {
            var present = kinds.Where(k => k.Item2 > 0)
                .Select(k => string.IsNullOrEmpty(k.Item3)
                    ? string.Format("{0}={1}", k.Item1, k.Item2)
                    : string.Format("{0}={1} ({2})", k.Item1, k.Item2, k.Item3))
                .ToList();
            return present.Count == 0 ? emptyNote : string.Join(", ", present);
        }
    }
}
