/*
 * Exports PowerPoint content to a file in a fresh folder from OfficeFileExport.NewFolder and
 * returns that path as an artifact with a key=value summary. Slide export writes one slide as a
 * PNG image or as a single-slide pptx built in a hidden scratch deck. Deck export saves a copy of
 * the active presentation. Both throw OfficeToolArgumentException for preview calls and
 * unsupported formats.
 */
using System;
using System.IO;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _powerpointSlideExport(OfficeToolCall call, dynamic app, dynamic pres)
        {
            if (call.Preview)
                throw new OfficeToolArgumentException("preview has no meaning for an export — it reads a slide and changes no deck.");
            int s = call.RequireInt("index");
            // There is no default here, so a missing format becomes "" and fails the pptx-or-png
            // check below.
            string format = (call.GetString("format") ?? "").Trim().ToLowerInvariant();
            // PowerPoint's Slides collection is 1-based, so index 1 is the first slide.
            dynamic slide = pres.Slides.Item(s);
            if (format == "png")
            {
                string path = Path.Combine(OfficeFileExport.NewFolder(), string.Format("slide-{0}.{1}", s, "png"));
                slide.Export(path, "PNG");
                return OfficeFileExport.OkWithArtifact(path, string.Format("exported=1 format=png slide={0} name={1}", s, Path.GetFileName(path)));
            }
            if (format != "pptx")
                throw new OfficeToolArgumentException("format must be pptx or png.");
            // A hidden scratch deck receives a copy of the slide, so the open deck is left untouched.
            string deckPath = Path.Combine(OfficeFileExport.NewFolder(), string.Format("slide-{0}.{1}", s, "pptx"));
            // The false argument opens the scratch deck without a window.
            dynamic scratch = app.Presentations.Add(false);
            try
            {
                // Copy goes through the clipboard, replacing whatever it held; Paste then appends
                // the slide to the empty scratch deck.
                slide.Copy();
                scratch.Slides.Paste();
                scratch.SaveCopyAs(deckPath);
            }
            finally
            {
                // Closing in finally keeps a failed paste or save from leaving a hidden deck open.
                scratch.Close();
            }
            return OfficeFileExport.OkWithArtifact(deckPath, string.Format("exported=1 format=pptx slide={0} name={1}", s, Path.GetFileName(deckPath)));
        }

        private static OfficeToolExecutionResult _powerpointDeckExport(OfficeToolCall call, dynamic app)
        {
            if (call.Preview)
                throw new OfficeToolArgumentException("preview has no meaning for an export — it copies the deck and changes nothing.");
            // Unlike slide export, an absent format defaults to pptx.
            string format = (call.GetString("format") ?? "pptx").Trim().ToLowerInvariant();
            if (format != "pptx")
                throw new OfficeToolArgumentException("powerpoint_deck export format must be pptx.");
            dynamic active = app.ActivePresentation ?? throw new InvalidOperationException("No active PowerPoint presentation.");
            string path = Path.Combine(OfficeFileExport.NewFolder(), OfficeFileExport.DestinationName(Convert.ToString(active.Name), "deck.pptx"));
            // ChangeExtension replaces any other extension, so "Report.ppt" becomes "Report.pptx".
            if (!path.EndsWith(".pptx", System.StringComparison.OrdinalIgnoreCase))
                path = Path.ChangeExtension(path, ".pptx");
            active.SaveCopyAs(path);
            return OfficeFileExport.OkWithArtifact(path, "exported=1 format=pptx name=" + Path.GetFileName(path));
        }
    }
}
