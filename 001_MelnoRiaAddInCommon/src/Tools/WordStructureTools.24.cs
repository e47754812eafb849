/*
 * Exports one Word picture by saving its range as a filtered HTML fragment into a new folder, then
 * returns the image file written beside that page as the artifact.
 */
using System;
using System.IO;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        private const int WdFormatFilteredHtml = 10;

        private static OfficeToolExecutionResult _imageExport(object img, int imgIndex)
        {
            var folder = OfficeFileExport.NewFolder();
            var outPath = Path.Combine(folder, "image.htm");
            ((dynamic)img).Range.ExportFragment(outPath, WdFormatFilteredHtml);
            // The .htm page is not the result; the picture bytes come from an image file looked up
            // in the same folder.
            var single = OfficeFileExport.FirstImageInFolder(folder);
            // A blank path means no picture file was found, reported with the caller's image
            // number.
            if (string.IsNullOrWhiteSpace(single))
            {
                throw new OfficeToolArgumentException($"Image #{imgIndex} exported no picture bytes.");
            }
            return OfficeFileExport.OkWithArtifact(
                    single,
                    $"exported=1 image={imgIndex} name={Path.GetFileName(single)}");
        }
    }
}
