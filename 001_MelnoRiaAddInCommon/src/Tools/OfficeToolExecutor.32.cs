/*
 * Resolves the PowerPoint object that a shape call acts on. It is either a slide chosen by index=
 * or a slide master or custom layout chosen by design= and layout=. Each number is checked against
 * the live collection's count, and the choice is described through where.
 */
namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        #region PowerPoint helpers

        /// <summary>
        /// index= / layout= / design= で図形の所属先 (スライド/スライドマスター/スライドレイアウト) を解決する。
        /// design=N はプレゼンテーションの N 番目のデザインのスライドマスター、layout= を併せると当該マスターのレイアウトを返す。
        /// </summary>
        private static dynamic _powerpointShapeSurface(OfficeToolCall call, dynamic pres, out string where)
        {
            // Each value arrives as a double and the int casts below truncate it, so index=2.9
            // selects slide 2.
            double dDesign, dLayout, dIndex;
            bool hasDesign = call.TryGetDouble("design", out dDesign);
            bool hasLayout = call.TryGetDouble("layout", out dLayout);
            bool hasIndex = call.TryGetDouble("index", out dIndex);
            // These conflict checks run before any access to the presentation, so a bad
            // combination throws without touching its collections.
            if (hasDesign && hasIndex)
                throw new OfficeToolArgumentException("Pass index= for a slide or design= for its master, not both.");
            if (hasLayout && !hasDesign)
                throw new OfficeToolArgumentException("layout= needs design=.");

            if (hasDesign)
            {
                int designIdx = (int)dDesign;
                int designCount = (int)pres.Designs.Count;
                // The collections are one-based, so with 3 designs, design=0 or design=4 throws
                // and 1 to 3 pass.
                if (designIdx < 1 || designIdx > designCount)
                    throw new OfficeToolArgumentException(
                        string.Format("design={0} is out of range; the presentation has {1} designs.",
                            designIdx, designCount));
                dynamic master = pres.Designs.Item(designIdx).SlideMaster;
                if (!hasLayout)
                {
                    where = string.Format("design={0} master", designIdx);
                    return master;
                }
                int layoutIdx = (int)dLayout;
                int layoutCount = (int)master.CustomLayouts.Count;
                if (layoutIdx < 1 || layoutIdx > layoutCount)
                    throw new OfficeToolArgumentException(
                        string.Format("layout={0} is out of range; design={1} has {2} layouts.",
                            layoutIdx, designIdx, layoutCount));
                where = string.Format("design={0} layout={1}", designIdx, layoutIdx);
                return master.CustomLayouts.Item(layoutIdx);
            }

            // Reached only when design= is absent, so a slide index is then mandatory.
            if (!hasIndex)
                throw new OfficeToolArgumentException("index= (slide) or design= (slide master) is required.");
            int index = (int)dIndex;
            int count = (int)pres.Slides.Count;
            if (index < 1 || index > count)
                throw new OfficeToolArgumentException(
                    string.Format("index={0} is out of range; the presentation has {1} slides.", index, count));
            where = string.Format("slide={0}", index);
            // where then reads, for example, slide=2, in the same form as the design strings
            // above.
            return pres.Slides.Item(index);
        }
        #endregion
    }
}
