/*
 * Exports a Word document, whole or a page range, to a PDF in a new temp folder and returns it as
 * an artifact, and sets or clears document protection from a text option. The export first checks
 * the action and properties and rejects preview. It then reads the page count and resolves the
 * range before anything is written, and after the export it checks that the file exists. The
 * protection helper maps a lowercased word to a Word protection type and removes any existing
 * protection before applying it. Failures raised by Word in the protection helper are rewrapped as
 * argument errors.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        /// <summary>
        /// Exports the document, or a page range of it, to a PDF in a fresh temp folder.
        /// The page count is read and the range resolved first, so a bad range fails
        /// before the export runs.
        /// </summary>
        private static OfficeToolExecutionResult _wordRender(
            OfficeToolCall call, dynamic doc)
        {
            call.RequireAction("export");
            call.ValidateProperties("from", "to", "format", "fileId");
            if (call.Preview)
            {
                throw new OfficeToolArgumentException(
                    "preview has no meaning for an export — it reads pages and changes no document.");
            }

            // A failure reading the page count is reported as an argument error, not as a raw Word
            // exception.
            int pageCount;
            try { pageCount = (int)doc.ComputeStatistics(2); } // 2 = wdStatisticPages
            catch (Exception e)
            {
                throw new OfficeToolArgumentException("Cannot read page count: " + e.Message);
            }

            // Absent properties stay null and go to Resolve as such, where they are checked
            // against pageCount.
            int? from = call.HasProperty("from") ? (int?)call.RequireInt("from") : null;
            int? to = call.HasProperty("to") ? (int?)call.RequireInt("to") : null;
            WordRenderRange.Resolved rng = WordRenderRange.Resolve(pageCount, from, to);

            // A GUID-named folder per call keeps separate exports from overwriting one another's
            // document.pdf.
            string dir = Path.Combine(Path.GetTempPath(),
                "melnoria-word-proof-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "document.pdf");

            // wdExportRange 3 = wdExportFromTo. 0 = wdExportAllDocument would ignore
            // the range arguments entirely.
            int range = (from.HasValue || to.HasValue)
                ? 3  /* wdExportFromTo */ : 0 /* wdExportAllDocument */;

            // The timer starts just before the export call and is reported as whole milliseconds.
            DateTime t0 = DateTime.UtcNow;
            doc.ExportAsFixedFormat(path, 17 /* wdExportFormatPDF */, false,
                0 /* wdExportOptimizeForPrint */, range,
                rng.First, rng.Last, 7 /* wdExportDocumentWithMarkup */,
                true  /* IncludeDocProps */, true  /* KeepIRM */,
                0  /* CreateBookmarks: none */,
                true  /* DocStructureTags */,
                true  /* BitmapMissingFonts */,
                false /* UseISO19005_1 */);
            // An export that returns without throwing but leaves no file becomes a failed result,
            // not an artifact path to a missing file.
            if (!File.Exists(path))
            {
                return OfficeToolExecutionResult.Fail(
                    "Word reported no error but wrote no PDF.");
            }

            int elapsed = (int)(DateTime.UtcNow - t0).TotalMilliseconds;
            return OfficeFileExport.OkWithArtifact(path,
                $"exported=1 format=pdf pages={rng.First}..{rng.Last} pageCount={pageCount} " +
                $"bytes={new FileInfo(path).Length} elapsedMs={elapsed}\n" +
                "The pane uploads the PDF and appends fileId= below. Pass that fileId to " +
                "critiqueDocument — the PDF is not in this result.");
        }

        private static void _wordApplyProtect(dynamic doc, string protect)
        {
            // Trimming and lowercasing let inputs such as " ReadOnly " match "readonly".
            string v = protect.Trim().ToLowerInvariant();
            try
            {
                if (v == "none" || v == "off")
                {
                    // -1 is wdNoProtection, so Unprotect runs only on a document that is already
                    // protected.
                    if ((int)doc.ProtectionType != -1) doc.Unprotect();
                    return;
                }
                int type;
                switch (v)
                {
                    case "comments": type = 1; break; // wdAllowOnlyComments
                    case "readonly": case "read-only": type = 3; break; // wdAllowOnlyReading
                    default:
                        // The message says readOnly, which matches here after lowercasing; "off"
                        // is also accepted as a synonym for none.
                        throw new OfficeToolArgumentException(
                            "protect must be comments, readOnly, or none.");
                }
                // Any existing protection is removed first, so the requested type replaces it.
                if ((int)doc.ProtectionType != -1) doc.Unprotect();
                doc.Protect(Type: type);
            }
            catch (OfficeToolArgumentException) { throw; }
            catch (Exception e)
            {
                // Any other failure from Unprotect or Protect is rewrapped with Word's message,
                // while argument errors are rethrown unchanged by the catch above.
                throw new OfficeToolArgumentException(
                    "Cannot set document protection: " + e.Message);
            }
        }
    }
}
