namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>Checks on Word operations-set items against the live object model.</summary>
    internal static class WordObjectModelExecutor
    {
        /// <summary>
        /// Resolves the item's target on the document as it stands before any item runs, the way
        /// the item will; returns the resolution error to report for that item, or null when the
        /// target resolves (or the item has none).
        /// </summary>
        public static string ApplyValidatedTarget(dynamic doc, dynamic selection, OfficeToolCall call)
        {
            var probe = new OfficeToolExecutor.RangeStartProbe { doc = doc, selection = selection };
            return probe.Probe(call, 0).Error;
        }
    }
}
