/*
 * Applies shading and border formatting to a Word range through late-bound dynamic calls, and
 * compares property snapshots to report what a formatting call changed or means to change. The
 * shading and border helpers read their values from the tool call and return without touching the
 * range when the argument is blank. Every comparison goes through _samePropertyValue.
 * _diffPropertyMaps and _intendedStyleChanges both build (key, was, now) triples, which
 * _changeLines and _echoSides turn into text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static void _applyShading(object range, OfficeToolCall call)
        {
            string shading = call.GetString("shading");
            if (string.IsNullOrWhiteSpace(shading)) return;
            string normalized = shading.Trim();
            // "none" or "clear" in any letter case removes the texture and sets the background to
            // automatic. Any other value is handed to WordShadingColor.Parse as a color.
            if (string.Equals(normalized, "none", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "clear", StringComparison.OrdinalIgnoreCase))
            {
                dynamic dynRange = range;
                dynRange.Shading.Texture = 0;                // wdTextureNone
                dynRange.Shading.BackgroundPatternColor = -16777216; // wdColorAutomatic
            }
            else
            {
                ((dynamic)range).Shading.BackgroundPatternColor = WordShadingColor.Parse(normalized);
            }
        }

        private static void _applyBorder(object range, OfficeToolCall call)
        {
            string border = call.GetString("border");
            if (string.IsNullOrWhiteSpace(border)) return;
            string normalized = border.Trim().ToLowerInvariant();
            dynamic dynRange = range;
            dynamic borders = dynRange.Borders;

            // Borders are black unless borderColor is given, and the color is resolved before any
            // side is changed.
            int color = WordFontColor.Rgb(0, 0, 0);
            string borderColor = call.GetString("borderColor");
            if (!string.IsNullOrWhiteSpace(borderColor))
                color = WordFontColor.Parse(borderColor);

            const int wdLineStyleSingle = 1, wdLineStyleNone = 0;
            // Word addresses border sides by these negative indexes into the Borders collection.
            const int wdBorderTop = -1, wdBorderLeft = -2, wdBorderBottom = -3, wdBorderRight = -4;

            void clearSide(int side)
            {
                // Clearing sets only the line style, so any color or width already on the side
                // stays as it was.
                borders.Item(side).LineStyle = wdLineStyleNone;
            }
            void setSide(int side)
            {
                borders.Item(side).LineStyle = wdLineStyleSingle;
                borders.Item(side).Color = color;
                borders.Item(side).LineWidth = 6; // wdLineWidth075pt
            }

            // The "bottom" case also clears the other three sides, so a box applied earlier does
            // not leave stray lines. An unknown value throws before any side is touched.
            switch (normalized)
            {
                case "none":
                    clearSide(wdBorderLeft);
                    clearSide(wdBorderTop);
                    clearSide(wdBorderBottom);
                    clearSide(wdBorderRight);
                    break;
                case "box":
                    setSide(wdBorderLeft);
                    setSide(wdBorderTop);
                    setSide(wdBorderBottom);
                    setSide(wdBorderRight);
                    break;
                case "bottom":
                    clearSide(wdBorderLeft);
                    clearSide(wdBorderTop);
                    clearSide(wdBorderRight);
                    setSide(wdBorderBottom);
                    break;
                default:
                    throw new OfficeToolArgumentException("border '" + border + "' is unknown. Allowed: none, box, bottom.");
            }
        }

        private static string _alignmentName(int alignment)
        {
            // Maps Word's paragraph alignment codes 0 to 3 to names. Any other code, such as 4,
            // falls back to "left".
            switch (alignment)
            {
                case 0: return "left";
                case 1: return "center";
                case 2: return "right";
                case 3: return "justify";
                default: return "left";
            }
        }

        /// <summary>
        /// Null counts as an empty string. Values match if they are equal ignoring case, or if both
        /// resolve to the same color, or if both parse as invariant-culture numbers within 0.001.
        /// For example, "12" and "12.0004" match, but "12" and "12.002" do not.
        /// </summary>
        private static bool _samePropertyValue(string was, string now)
        {
            if (was == null) was = "";
            if (now == null) now = "";
            if (string.Equals(was, now, StringComparison.OrdinalIgnoreCase)) return true;
            int wasColor, nowColor;
            if (WordFontColor.TryResolve(was, out wasColor) && WordFontColor.TryResolve(now, out nowColor))
                return wasColor == nowColor;
            double wasNumber, nowNumber;
            if (double.TryParse(was, NumberStyles.Float, CultureInfo.InvariantCulture, out wasNumber) &&
                double.TryParse(now, NumberStyles.Float, CultureInfo.InvariantCulture, out nowNumber))
                return Math.Abs(wasNumber - nowNumber) < 0.001;
            return false;
        }

        private static List<(string, string, string)> _diffPropertyMaps(
            Dictionary<string, string> before, Dictionary<string, string> after)
        {
            List<(string, string, string)> changes = new List<(string, string, string)>();
            // Only keys present in the after map are checked, so a key that exists only in before
            // is never reported. The keys are sorted case-insensitively to give a stable order,
            // and a missing before value is shown as "".
            foreach (string key in after.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
            {
                string was, now;
                before.TryGetValue(key, out was);
                after.TryGetValue(key, out now);
                if (!_samePropertyValue(was, now))
                    changes.Add((key, was ?? "", now ?? ""));
            }
            return changes;
        }

        private static List<string> _changeLines(List<(string, string, string)> changes)
        {
            // A change of ("bold", "False", "True") becomes the line "bold: False -> True".
            return changes.Select(change => change.Item1 + ": " + change.Item2 + " -> " + change.Item3).ToList();
        }

        private static (string, string) _echoSides(List<(string, string, string)> changes)
        {
            // With no changes, the before side is the WriteEcho.Already marker and the after side
            // is a fixed phrase.
            if (changes.Count == 0)
                return (WriteEcho.Already, "in the requested formatting");
            // Gives two space-separated "key=value" lists, one with the old values and one with
            // the new.
            return (
                string.Join(" ", changes.Select(change => change.Item1 + "=" + change.Item2)),
                string.Join(" ", changes.Select(change => change.Item1 + "=" + change.Item3)));
        }

        private static List<(string, string, string)> _intendedStyleChanges(
            Dictionary<string, string> before, OfficeToolCall call)
        {
            List<(string, string, string)> intended = new List<(string, string, string)>();
            // A pair is recorded only when it differs from the snapshot. A missing prior value
            // appears as "n/a", whereas _diffPropertyMaps uses "".
            Action<string, string> add = (key, value) =>
            {
                string was;
                before.TryGetValue(key, out was);
                if (!_samePropertyValue(was, value))
                    intended.Add((key, was ?? "n/a", value));
            };
            bool boolValue;
            double numberValue;
            // bool.ToString gives "True" or "False". The comparison ignores case, so a snapshot
            // holding "true" still counts as equal.
            if (call.TryGetBool("bold", out boolValue)) add("bold", boolValue.ToString());
            if (call.TryGetBool("italic", out boolValue)) add("italic", boolValue.ToString());
            if (call.TryGetBool("underline", out boolValue)) add("underline", boolValue.ToString());
            string fontName = call.GetString("fontName");
            if (!string.IsNullOrWhiteSpace(fontName)) add("fontName", fontName);
            // Invariant formatting writes 10.5 as "10.5", which keeps the numeric comparison
            // culture-independent.
            if (call.TryGetDouble("fontSize", out numberValue))
                add("fontSize", numberValue.ToString(CultureInfo.InvariantCulture));
            string fontColor = call.GetString("fontColor");
            if (!string.IsNullOrWhiteSpace(fontColor))
                add("fontColor", WordFontColor.Format(WordFontColor.Parse(fontColor)));
            string alignment = call.GetString("alignment");
            // The alignment is lowercased so it compares against names like those _alignmentName
            // produces.
            if (!string.IsNullOrWhiteSpace(alignment)) add("alignment", alignment.Trim().ToLowerInvariant());
            double spaceBefore, spaceAfter;
            if (call.TryGetDouble("spaceBefore", out spaceBefore))
                add("spaceBefore", spaceBefore.ToString(CultureInfo.InvariantCulture));
            if (call.TryGetDouble("spaceAfter", out spaceAfter))
                add("spaceAfter", spaceAfter.ToString(CultureInfo.InvariantCulture));
            string basedOn = call.GetString("basedOn");
            if (!string.IsNullOrWhiteSpace(basedOn)) add("basedOn", basedOn);
            return intended;
        }
    }
}
