/*
 * Reads Word fields and tables of contents through late-bound dynamic objects and reduces them to
 * short text: a field's trimmed result, a lookup line for a field, and a contents table's
 * heading-level range.
 */
using System;
using System.Collections.Generic;
using MelnoRia.Core;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        private static string _fieldResult(dynamic field)
        {
            return (Convert.ToString(field.Result.Text) ?? "").Trim();
        }
        private static string _fieldLine(List<dynamic> fields, int index)
        {
            // The index is one-based, so it is shifted to read the list.
            string result = _fieldResult(fields[index - 1]);
            string code = _fieldCode(fields[index - 1]);
            // An empty result falls back to the field code as the search text.
            return WordTargets.FindLine(result.Length > 0 ? result : code, "{" + _shorten(code) + "} = " + _shorten(result));
        }
        private static string _tocState(dynamic doc, int index)
        {
            dynamic toc = doc.TablesOfContents.Item(index);
            return "levels=" + Convert.ToString(toc.UpperHeadingLevel) + "-" + Convert.ToString(toc.LowerHeadingLevel);
        }
    }
}
