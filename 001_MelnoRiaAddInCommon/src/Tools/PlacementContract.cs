/*
 * Defines the allowed position words for each kind of target layout, then checks, normalizes and
 * applies them. NormalizePosition lowercases input and maps aliases. RequirePosition builds on it,
 * supplies a default or an empty result when position is missing, and accepts only words in the
 * list PositionsForGeometry returns. RelativeCanvasPoint and PlaceLabel both go through this
 * normalization: the first computes a shape's top-left corner next to an anchor, and the second
 * phrases a placement for display.
 */
using System;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools;

/// <summary>The canonical position vocabulary used by the executor.</summary>
internal static class PlacementContract
{
    public const string PositionArgument = "position";

    public const string GeometryLinear = "linear";
    public const string GeometrySequence = "sequence";
    public const string GeometryGrid = "grid";
    public const string GeometryCanvas = "canvas";
    public const string GeometryTemporal = "temporal";

    public static readonly string[] LinearPositions = { "start", "end", "before", "after", "replace", "prepend", "append" };
    public static readonly string[] SequencePositions = { "start", "end", "before", "after" };
    public static readonly string[] GridPositions = { "before", "after", "replace", "afterUsed", "end" };
    public static readonly string[] CanvasPositions = { "below", "above", "left", "right" };

    public const string Start = "start";
    public const string End = "end";
    public const string Before = "before";
    public const string After = "after";
    public const string Replace = "replace";
    public const string Below = "below";
    public const string Above = "above";
    public const string Left = "left";
    public const string Right = "right";
    public const string AfterUsed = "afterUsed";
    public const string Prepend = "prepend";
    public const string Append = "append";

    /// <summary>Lowercases and resolves the handful of historical aliases against the canonical vocabulary.</summary>
    public static string? NormalizePosition(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var lower = raw!.Trim().ToLowerInvariant();
        // Lowercasing turns afterUsed into afterused, so it is mapped back to the canonical
        // mixed-case spelling here.
        if (lower == "afterused") return AfterUsed;
        if (lower == Prepend) return Start;
        if (lower == Append) return End;
        return lower;
    }

    /// <summary>
    /// Only these four geometries have position lists; any other value, GeometryTemporal included,
    /// throws ArgumentException rather than the tool argument exception.
    /// </summary>
    public static string[] PositionsForGeometry(string geometry) => geometry switch
    {
        GeometryLinear => LinearPositions,
        GeometrySequence => SequencePositions,
        GeometryGrid => GridPositions,
        GeometryCanvas => CanvasPositions,
        _ => throw new ArgumentException($"Unknown geometry '{geometry}'.", nameof(geometry))
    };

    /// <summary>
    /// Returns the canonical position, or throws when the model omitted it or gave
    /// a value that is not a real position for this geometry.
    /// </summary>
    /// <param name="defaultValue">
    /// The position to apply when the model omitted position entirely.
    /// </param>
    public static string RequirePosition(
        string? raw,
        string geometry,
        bool allowAbsent = false,
        string? defaultValue = null)
    {
        var normalized = NormalizePosition(raw);
        if (normalized is null)
        {
            // The default is not normalized, but it is still checked against the geometry list
            // below, so an invalid default throws just as invalid input does.
            if (defaultValue is not null)
                normalized = defaultValue;
            else
            {
                // With allowAbsent and no default, the empty string means no position was given;
                // it is not itself a valid position.
                if (allowAbsent) return "";
                throw OfficeToolArgumentException.ForRule("PLACE_REQUIRED",
                    $"position is required for this create/move ({geometry} geometry). Use one of: {string.Join(", ", PositionsForGeometry(geometry))}.");
            }
        }

        foreach (var allowed in PositionsForGeometry(geometry))
        {
            // Matching ignores case and returns the list's own spelling, so a default of
            // "AFTERUSED" comes back as afterUsed.
            if (string.Equals(allowed, normalized, StringComparison.OrdinalIgnoreCase))
                return allowed;
        }

        throw new OfficeToolArgumentException(
            $"position='{normalized}' is not valid for {geometry} geometry. Allowed: {string.Join(", ", PositionsForGeometry(geometry))}.");
    }

    public static (float Left, float Top) RelativeCanvasPoint(
        float anchorLeft, float anchorTop, float anchorWidth, float anchorHeight,
        string position, float gap = 12f, float width = 200f, float height = 150f)
    {
        // Positions are checked against the canvas list first, so start or end throw here. An
        // anchor at left 100, top 50, sized 300 by 80, with the default gap gives below (100, 142)
        // and right (412, 50).
        var canonical = RequirePosition(position, GeometryCanvas);
        return canonical switch
        {
            Below => (anchorLeft, anchorTop + anchorHeight + gap),
            Above => (anchorLeft, Math.Max(0, anchorTop - gap - height)),
            Right => (anchorLeft + anchorWidth + gap, anchorTop),
            Left => (Math.Max(0, anchorLeft - gap - width), anchorTop),
            _ => throw new OfficeToolArgumentException($"position='{position}' is not a canvas relation.")
        };
    }

    public static string PlaceLabel(string? position, string addressLabel = "")
    {
        var pos = NormalizePosition(position);
        // ("start","") gives "start of container" and ("after","row 3") gives "after row 3".
        // (null,"B2") gives "B2", and ("append","") normalizes to end and gives "end of
        // container".
        if ((pos is Start or End) &&
            string.IsNullOrWhiteSpace(addressLabel))
            return $"{pos} of container";
        if (!string.IsNullOrWhiteSpace(pos) && !string.IsNullOrWhiteSpace(addressLabel))
            return $"{pos} {addressLabel}";
        if (!string.IsNullOrWhiteSpace(addressLabel)) return addressLabel;
        if (!string.IsNullOrWhiteSpace(pos)) return pos!;
        return "unspecified place";
    }
}
