namespace MelnoRia.AddIn.Common.Tools;

/// <summary>
/// The 1-based, inclusive page range an export tool renders: whole document by
/// default, otherwise the caller's <c>from_page</c>/<c>to_page</c>, capped at
/// <see cref="MaxPages"/>.
/// </summary>
internal static class WordRenderRange
{
    /// <summary>
    /// Per-call cap on rendered pages. The caller pages through larger
    /// documents window by window.
    /// </summary>
    public const int MaxPages = 12;

    /// <summary>
    /// Resolves and validates the page range against the document's real page count.
    /// </summary>
    public static Resolved Resolve(int pageCount, int? fromPage, int? toPage)
    {
        // Rejected before defaults are applied, otherwise an empty document would give the range
        // 1..0.
        if (pageCount < 1)
        {
            throw new OfficeToolArgumentException(
                "Document has no pages to export.");
        }

        var first = fromPage ?? 1;
        // Omitted ends default to the whole document, which can exceed the cap and then fail
        // below, so large documents need an explicit window.
        var last = toPage ?? pageCount;

        // Checking first > last also rejects an explicit to_page below 1, so every range that
        // passes is non-empty.
        if (first < 1 || last > pageCount || first > last)
        {
            throw new OfficeToolArgumentException(
                $"Page range {first}..{last} is outside 1..{pageCount}.");
        }

        // The count is inclusive: pages 3..14 are 12 pages and pass, while 3..15 is 13 and fails.
        if (last - first + 1 > MaxPages)
        {
            throw new OfficeToolArgumentException(
                $"{last - first + 1} pages requested, {MaxPages} is the cap per call — " +
                "export the pages you actually need to look at.");
        }

        return new Resolved(first, last);
    }

    /// <summary>A resolved page range.</summary>
    public readonly struct Resolved
    {
        /// <param name="first">First page to render (1-based).</param>
        /// <param name="last">Last page to render (1-based, inclusive).</param>
        public Resolved(int first, int last)
        {
            First = first;
            Last = last;
        }

        /// <summary>First page to render (1-based).</summary>
        public int First { get; }

        /// <summary>Last page to render (1-based, inclusive).</summary>
        public int Last { get; }

        /// <summary>Pages in the range.</summary>
        public int Count => Last - First + 1;
    }
}
