/*
 * Finds and labels floating shapes in a Word document through late-bound calls. The text and
 * alt-text readers return an empty string whenever a read fails, so the finder can scan every
 * listed shape without stopping on one that has no text frame.
 */
using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        private static string _floatingShapeText(dynamic shape)
        {
            try
            {
                // HasText is compared as an integer, so any nonzero value counts as text; a shape
                // without a text frame throws and falls through to the empty result.
                if ((int)shape.TextFrame.HasText != 0)
                {
                    return (Convert.ToString(shape.TextFrame.TextRange.Text) ?? "").Trim();
                }
            }
            catch
            {
            }

            return "";
        }

        private static string _floatingShapeAlt(dynamic shape)
        {
            try
            {
                return (Convert.ToString(shape.AlternativeText) ?? "").Trim();
            }
            catch
            {
                return "";
            }
        }

        private static int _findFloatingShape(dynamic doc, IReadOnlyList<int> liveOm, string find)
        {
            string needle = find.Trim();
            // Indices are tried in list order and the first match wins, with text checked before
            // alt text; a blank find matches the first shape with any text, since IndexOf of an
            // empty string returns 0.
            foreach (int shapeIndex in liveOm)
            {
                dynamic shape = doc.Shapes.Item(shapeIndex);
                string text = (string)_floatingShapeText(shape);
                if (text.Length > 0 && text.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return shapeIndex;
                }

                string alt = (string)_floatingShapeAlt(shape);
                if (alt.Length > 0 && alt.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return shapeIndex;
                }
            }

            throw new OfficeToolArgumentException(
                "No floating shape matches find='" + find + "'. Searched TextFrame text and AltText. Run word_shape action=list.");
        }

        private static bool _isWatermarkShape(dynamic shape)
        {
            string name;
            try
            {
                name = Convert.ToString(shape.Name) ?? "";
            }
            catch
            {
                return false;
            }

            // Either the configured prefix at the start or the marker anywhere in the name counts
            // as a watermark.
            return name.StartsWith(WatermarkNamePrefix, StringComparison.OrdinalIgnoreCase)
                || name.IndexOf("WaterMarkObject", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string _watermarkKindName(int kind)
        {
            switch (kind)
            {
                case 1:
                    return "primary";
                case 2:
                    return "firstPage";
                case 3:
                    return "evenPages";
                // Unlisted values keep their number, so 5 becomes kind5.
                default:
                    return $"kind{kind}";
            }
        }
    }
}
