using System;
using System.IO;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// Runs the tool verbs against the live Office document through late-bound COM calls.
    /// </summary>
    public static partial class OfficeToolExecutor
    {
        /// <summary>
        /// Brings the inbound file into Word. With mode=new the file is opened in a new Word window.
        /// Otherwise the file is opened hidden and its content replaces the content of the pane's
        /// document. The file's styles and page setup are copied onto that document first. Undo
        /// restores the replaced paragraphs.
        /// </summary>
        /// <remarks>
        /// The inbound file must stay readable through the whole call, because the style copy and
        /// the paste both read it. It is therefore deleted only after the opened copy is closed.
        /// </remarks>
        private static OfficeToolExecutionResult _wordDocumentApply(OfficeToolCall call, dynamic doc)
        {
            if (call.Preview)
                throw new OfficeToolArgumentException("preview has no meaning for apply — it brings a file in and reports what it did.");

            string mode = _wordApplyMode(call);
            string inPath = OfficeFileExport.ResolveInbound(call);
            dynamic app = InProcessOffice.ResolveApplication("word");
            if (mode == "new")
            {
                app.Documents.Open(inPath);
                return OfficeToolExecutionResult.Ok(
                    "opened=" + Path.GetFileName(inPath) + " mode=new — the document is in a new window; this pane cannot address it, the turn ends here.");
            }
            if (doc == null)
                throw new InvalidOperationException("mode=replace needs the pane's Word document.");

            int before = (int)doc.Paragraphs.Count;
            // An empty document still holds one paragraph mark, so the paragraph count cannot show
            // emptiness; trimming the text can.
            bool hadContent = ((string)doc.Content.Text ?? "").Trim().Length > 0;
            // Positional arguments open the file read-only, hidden (12th, Visible=false), without
            // a conversion prompt and without adding it to the recent-files list.
            dynamic opened = app.Documents.Open(inPath, false, true, false,
                Type.Missing, Type.Missing, false, Type.Missing, Type.Missing, Type.Missing, Type.Missing, false);
            try
            {
                // This reads the file from disk, so it must run before the delete in finally.
                doc.CopyStylesFromTemplate(inPath);
                dynamic targetSetup = doc.PageSetup;
                dynamic sourceSetup = opened.PageSetup;
                // Orientation goes first because changing it swaps width and height; the explicit
                // width and height that follow then end up as the source's values.
                targetSetup.Orientation = sourceSetup.Orientation;
                targetSetup.PageWidth = sourceSetup.PageWidth;
                targetSetup.PageHeight = sourceSetup.PageHeight;
                targetSetup.TopMargin = sourceSetup.TopMargin;
                targetSetup.BottomMargin = sourceSetup.BottomMargin;
                targetSetup.LeftMargin = sourceSetup.LeftMargin;
                targetSetup.RightMargin = sourceSetup.RightMargin;
                doc.Content.FormattedText = opened.Content.FormattedText;
            }
            finally
            {
                // Close(0) discards changes. Errors are swallowed so the delete below still runs
                // and any exception from the copy is the one that propagates.
                try { opened.Close(0); }
                catch { }
                try { File.Delete(inPath); }
                catch { }
            }

            int after = (int)doc.Paragraphs.Count;
            return OfficeToolExecutionResult.Ok(
                string.Format("applied={0} mode=replace paragraphs={1}", Path.GetFileName(inPath), after)
                + (hadContent ? " (replaced " + before + " paragraphs; Undo restores them)" : " (document was empty)")
                + ". The document stays in this window — word_render/word_style address it.");
        }
    }
}
