/*
 * Works out where a newly created PowerPoint shape goes on a slide and returns its left/top plus a
 * readable label for the result. Absolute left and top from the call win. Otherwise a position is
 * resolved against a reference shape, found by placeholder role through _powerpointFindPlaceholder
 * or taken from slide.Shapes by index. PlacementContract then computes the point from that shape's
 * bounds.
 */
using System;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        // ----- primitive PowerPoint creation --------------------------------
        /// <summary>
        /// create/insert canvas placement: absolute left/top OR position+placeholder|shapeIndex reference.
        /// </summary>
        private static (float left, float top, string label) _powerpointResolveCanvasPlace(dynamic slideObj, OfficeToolCall call)
        {
            bool hasAbsLeft = call.TryGetDouble("left", out double aLeft);
            bool hasAbsTop = call.TryGetDouble("top", out double aTop);
            string position = PlacementContract.NormalizePosition(call.GetString("position"));
            string placeholder = call.GetString("placeholder");
            bool hasShapeIndex = call.TryGetDouble("shapeIndex", out double siRaw);

            // 1) Absolute coordinates.
            if (hasAbsLeft && hasAbsTop)
            {
                return ((float)aLeft, (float)aTop,
                    string.Format("absolute left={0:0.#} top={1:0.#}", aLeft, aTop));
            }

            // 2) Reference requires position.
            if (position == null)
            {
                throw OfficeToolArgumentException.ForRule(
                    "PLACE_REQUIRED",
                    "create needs a canvas place: position=below|above|left|right with placeholder=title|body|… or shapeIndex=N, or absolute left= and top=.");
            }
            PlacementContract.RequirePosition(position, "canvas", false, null);

            dynamic refShape;
            string refDesc;
            // When both placeholder and shapeIndex are given, placeholder takes precedence and
            // shapeIndex is ignored.
            if (!string.IsNullOrWhiteSpace(placeholder))
            {
                refShape = _powerpointFindPlaceholder(slideObj, placeholder);
                refDesc = "placeholder:" + placeholder;
            }
            else if (hasShapeIndex)
            {
                // The cast truncates toward zero, so shapeIndex=2.7 becomes 2, and the value is
                // passed to Shapes.Item without a range check.
                int idx = (int)siRaw;
                dynamic shapes = slideObj.Shapes;
                refShape = shapes.Item(idx);
                refDesc = "shapeIndex=" + idx;
            }
            else
            {
                throw OfficeToolArgumentException.ForRule(
                    "PLACE_REQUIRED",
                    "position=" + position + " needs placeholder=title|body|… or shapeIndex=N (or use absolute left= and top=).");
            }

            float refLeft = (float)refShape.Left;
            float refTop = (float)refShape.Top;
            float refW = (float)refShape.Width;
            float refH = (float)refShape.Height;

            // This size only feeds the relative calculation; the absolute branch returned earlier
            // without reading width or height.
            float w = 200f;
            float h = 150f;
            if (call.TryGetDouble("width", out double cw)) { w = (float)cw; }
            if (call.TryGetDouble("height", out double ch)) { h = (float)ch; }

            var rel = PlacementContract.RelativeCanvasPoint(
                refLeft, refTop, refW, refH, position, 12f,
                w, h);
            return (rel.Item1, rel.Item2, PlacementContract.PlaceLabel(position, refDesc));
        }

        private static dynamic _powerpointFindPlaceholder(dynamic slide, string role)
        {
            string target = role.Trim().ToLowerInvariant();
            var candidates = new System.Collections.Generic.List<string>();
            // n counts every shape, not only placeholders, so the "#n" numbers in the error list
            // follow the slide's shape order.
            int n = 0;
            foreach (dynamic sh in slide.Shapes)
            {
                n++;
                int phType;
                // Shapes whose PlaceholderFormat access throws are skipped and never listed as
                // candidates.
                try { phType = (int)sh.PlaceholderFormat.Type; }
                catch { continue; }
                string roleName = SheetStructure.PlaceholderName(phType);
                candidates.Add(string.Format("#{0} {1}", n, roleName));
                // The first shape whose role name matches the trimmed input, ignoring case, is
                // returned.
                if (string.Equals(roleName, target, StringComparison.OrdinalIgnoreCase)) { return sh; }
            }
            // Reached when nothing matched; the message lists each placeholder seen as "#n role",
            // or "(none)" if there were none.
            throw new OfficeToolArgumentException(
                "No placeholder '" + role + "' on this slide. Candidates: " +
                (candidates.Count == 0 ? "(none)" : string.Join(", ", candidates)));
        }
    }
}
