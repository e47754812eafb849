/*
 * Builds text about a document's inline shapes through late-bound calls: a one-line state summary,
 * and a per-index function pairing caller-supplied text with the shape type.
 */
using System;
using System.Drawing.Imaging;
using System.IO.Compression;
using Microsoft.Web.WebView2.Core;
using MelnoRia.Core;

namespace MelnoRia.AddIn.Common.Tools;

internal static partial class WordStructureTools
{
    // ----------------------------------------------------------------- internals

    private static string _shapeState(dynamic doc, int index)
    {
        var sh = doc.InlineShapes.Item(index);
        var alt = "";
        // If reading AlternativeText throws, alt stays empty so the summary still builds.
        try { alt = Convert.ToString(sh.AlternativeText) ?? ""; } catch { }
        // Width and height print with no decimals, so 120.4 shows as 120.
        return $"type={Convert.ToInt32(sh.Type)} w={Convert.ToDouble(sh.Width):0} " +
               $"h={Convert.ToDouble(sh.Height):0} alt={_shorten(alt)}";
    }

    /// <summary>
    /// The returned closure captures doc and looks up shape i again on each call.
    /// </summary>
    private static Func<int, string> _imageSearchText(dynamic doc, Func<int, string> shapeAlt)
        => (int i) => WordInlineShapeType.FindQuote(
            shapeAlt(i), Convert.ToInt32(doc.InlineShapes.Item(i).Type));
}
