using System;
using System.IO;
using System.Text;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        /// <summary>Compares the document with an inbound file and leaves the comparison document open.</summary>
        private static OfficeToolExecutionResult _wordDocumentCompare(OfficeToolCall call, dynamic doc)
        {
            // Rejected before the inbound file is resolved or opened, so a preview call leaves
            // nothing open.
            if (call.Preview)
            {
                throw new OfficeToolArgumentException("preview has no meaning for compare — it opens a comparison document and changes neither source.");
            }
            string original = OfficeFileExport.ResolveInbound(call);

            dynamic app = InProcessOffice.ResolveApplication("word"); // dynamic:needed
            // Positional Word arguments: no conversion prompt, read-only, not added to recent
            // files, so the inbound file cannot be saved over.
            dynamic openedDoc = app.Documents.Open(original, false, true, false);

            // The try starts only after Open succeeds, so the finally never closes a document that
            // was not opened.
            try
            {
                // Revisions land in the comparison document, word_revision reads them
                dynamic comparison = app.CompareDocuments(doc, openedDoc); // dynamic:needed
                // Read before Activate so the count comes from the comparison result even if
                // activation fails.
                int count = (int)comparison.Revisions.Count; // dynamic:needed

                // Bring the comparison document to the front so that what the user sees
                // and what the chat targets is the same document.
                try { comparison.Activate(); } catch { }

                return OfficeToolExecutionResult.Ok(
                    string.Format("compared={0} revisions={1}\n", Path.GetFileName(original), count)
                    + "A comparison document with track changes is now open (original document unchanged). word_revision action=list reads the changes; the user accepts/rejects them in Word.");
            }
            finally
            {
                // wdDoNotSaveChanges — no save may ever reach the original
                try { openedDoc.Close(0); } catch { }
            }
        }

        /// <summary>Exports the document as a docx copy or as a PDF.</summary>
        private static OfficeToolExecutionResult _wordDocumentExport(OfficeToolCall call, dynamic doc)
        {
            if (call.Preview)
            {
                throw new OfficeToolArgumentException("preview has no meaning for an export — it reads the file and changes no document.");
            }
            // A missing format becomes empty and falls through to the docx check, so it is
            // rejected; matching ignores case and surrounding spaces.
            string format = (call.GetString("format") ?? "").Trim().ToLowerInvariant();
            if (format == "pdf")
            {
                return _wordRender(call, doc);
            }
            if (format != "docx")
            {
                throw new OfficeToolArgumentException("format must be docx or pdf.");
            }

            string source = OfficeFileExport.RequireExistingDocumentPath(
                Convert.ToString(doc.FullName), // dynamic:needed
                Convert.ToString(doc.Path), // dynamic:needed
                Convert.ToString(doc.Name), // dynamic:needed
                null);
            // The copy keeps the source file name.
            string artifact = OfficeFileExport.CopyToExportFolder(source, Path.GetFileName(source));
            return OfficeFileExport.OkWithArtifact(
                artifact,
                string.Format("exported=1 format=docx name={0} bytes={1}\n", Path.GetFileName(artifact), new FileInfo(artifact).Length)
                + "The pane uploads the copy and appends fileId=. The user's document was not moved.");
        }
    }
}
