using System;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace MelnoRia.AddIn.Common.Tools;

/// <summary>
/// Dispatcher for the Word/Excel/PowerPoint tool surface.
/// </summary>
public static partial class OfficeToolExecutor
{
    /// <summary>
    /// Best-effort text extractor for a PowerPoint shape. Any failure while reading
    /// the shape is swallowed and "" is returned so a single weird shape
    /// never aborts the whole walk.
    /// </summary>
    private static string _drawingShapeText(dynamic shape)
    {
        try
        {
            if ((int)shape.HasTextFrame == -1)  // -1 == msoTrue
            {
                // Any nonzero HasText counts as text present, unlike the strict -1 test above.
                if ((int)shape.TextFrame.HasText != 0)
                    return (Convert.ToString(shape.TextFrame.TextRange.Text) ?? "").Trim();
            }
        }
        catch
        {
            // ignore — placeholder shapes, group frames without TextRange, etc.
        }
        // Reached for shapes without a text frame, with no text, or whose read threw.
        return "";
    }

    private static int _arrowheadStyle(string value)
    {
        // Case and surrounding spaces are ignored, so " Oval " maps to 6; any other word throws,
        // quoting the allowed list.
        return value.Trim().ToLowerInvariant() switch
        {
            "none" => 1,
            "triangle" => 2,
            "open" => 3,
            "stealth" => 4,
            "diamond" => 5,
            "oval" => 6,
            _ => throw new OfficeToolArgumentException(
                    $"endArrow and beginArrow must be none|triangle|open|stealth|diamond|oval — got '{value}'.")
        };
    }

    private static int _zOrderCommand(string zOrder)
    {
        // Matched after trimming and lowercasing, so " Back" gives 1; unknown words are rejected.
        return zOrder.Trim().ToLowerInvariant() switch
        {
            "front" => 0,    // msoBringToFront
            "back" => 1,     // msoSendToBack
            "forward" => 2,  // msoBringForward
            "backward" => 3, // msoSendBackward
            _ => throw new OfficeToolArgumentException(
                "zOrder must be front|back|forward|backward.")
        };
    }
}
