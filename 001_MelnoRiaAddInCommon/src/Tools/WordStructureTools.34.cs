/*
 * Reads Word document structure through late-bound COM objects: one helper counts heading-styled
 * paragraphs up to a given level, and the other renders one section's page setup as text.
 */
using System;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        private static int _countHeadingParagraphs(dynamic doc, int maxLevel)
        {
            int result = 0;
            int paragraphCount = (int)doc.Paragraphs.Count;
            // At most 800 paragraphs are scanned, so a longer document yields a count for only its
            // first 800 paragraphs.
            int capped = Math.Min(paragraphCount, 800);

            for (int i = 1; i <= capped; i++)
            {
                try
                {
                    dynamic para = doc.Paragraphs.Item(i);
                    // Paragraphs that WordRevisionMap reports as deleted by tracked revisions are
                    // skipped and not counted.
                    if (WordRevisionMap.IsDeleted(para.Range)) continue;

                    string styleName = Convert.ToString(para.get_Style().NameLocal) ?? "";
                    for (int l = 1; l <= maxLevel; l++)
                    {
                        // English and German built-in heading names match case-insensitively; with
                        // maxLevel 2, "heading 2" counts but "Heading 3" does not, and break
                        // counts each paragraph once.
                        if (string.Equals(styleName, "Heading " + l, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(styleName, "Überschrift " + l, StringComparison.OrdinalIgnoreCase))
                        {
                            result++;
                            break;
                        }
                    }
                }
                catch { }
            }
            return result;
        }

        private static string _sectionState(dynamic doc, int index)
        {
            dynamic section = doc.Sections.Item(index);
            dynamic page = section.PageSetup;
            string orientation = $"orientation={Convert.ToInt32(page.Orientation)} ";
            string margins = $"margins={Convert.ToDouble(page.TopMargin):0}/{Convert.ToDouble(page.BottomMargin):0}/";
            string columns = $"{Convert.ToDouble(page.LeftMargin):0}/{Convert.ToDouble(page.RightMargin):0}";
            // Yields "orientation=N margins=top/bottom/left/right", with each margin rounded to a
            // whole number.
            return orientation + margins + columns;
        }
    }
}
