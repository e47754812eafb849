/*
 * Returns the text range of one header or footer of a Word section, using late-bound dynamic
 * calls.
 */
using System;
using System.Collections.Concurrent;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        private static object _headerFooterRange(object section, WordHeaderFooterKind.Resolved resolved)
        {
            // IsFooter chooses the Footers or Headers collection.
            object hf = resolved.IsFooter ? ((dynamic)section).Footers : ((dynamic)section).Headers;
            // HfIndex selects which header or footer in that collection is used.
            return ((dynamic)hf).Item(resolved.HfIndex).Range;
        }
    }
}
