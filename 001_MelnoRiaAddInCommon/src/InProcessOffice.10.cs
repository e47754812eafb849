/*
 * Reads the active PowerPoint presentation through late-bound COM calls and returns an anonymous
 * object describing it, or null after logging a warning if any step outside the inner try blocks
 * throws. Text from the current slide's shapes and its notes is gathered first, each in its own
 * try so that a failure leaves empty strings. Theme and client font data are then added where
 * available, and a backend digest is built for the current slide index.
 */
using System;
using MelnoRia.AddIn.Common.Tools;
using MelnoRia.Core.Logging;

namespace MelnoRia.AddIn.Common
{
    public static partial class InProcessOffice
    {
        private static object ReadPowerPoint(object appObj)
        {
            try
            {
                // Casting to dynamic makes every member below bind at run time, so a missing
                // member throws instead of failing to compile.
                dynamic app = appObj;
                dynamic activePres = app.ActivePresentation;
                string fileName = Convert.ToString(activePres.Name) ?? "";

                int slideCount = (int)activePres.Slides.Count;

                // This throws when the active window shows no slide, and the outer catch then
                // turns it into a null result.
                dynamic currentSlide = app.ActiveWindow.View.Slide;
                int currentSlideIndex = (int)currentSlide.SlideIndex;

                string currentSlideText = "";
                string currentNotes = "";
                string allSlidesText = "";

                try
                {
                    foreach (dynamic shape in currentSlide.Shapes)
                    {
                        // -1 is the Office true value, so shapes without a text frame are skipped.
                        if ((int)shape.HasTextFrame != -1) continue;
                        string t = Convert.ToString(shape.TextFrame.TextRange.Text) ?? "";
                        // Placeholder type 1 is the title placeholder, so its text goes to
                        // currentSlideText and all other text is joined with newlines. Only a
                        // placeholder shape (type 14) has a PlaceholderFormat; on others it throws.
                        if ((int)shape.Type == 14 && (int)shape.PlaceholderFormat.Type == 1) currentSlideText = t;
                        else allSlidesText += (allSlidesText.Length > 0 ? "\n" : "") + t;
                    }
                }
                catch { }

                // Any failure here leaves currentNotes empty.
                try
                {
                    // This reads the text of the second shape on the notes page.
                    currentNotes = Convert.ToString(currentSlide.NotesPage.Shapes.Item(2).TextFrame.TextRange.Text) ?? "";
                }
                catch { }

                object? themePayload = null;
                PowerPointBrandTheme brandTheme = default;
                // When no theme is read, brand.theme stays null.
                if (OfficeDigests.TryReadTheme(activePres, out brandTheme))
                {
                    themePayload = PowerPointBrand.ToPayload(brandTheme);
                }

                string[]? clientFontNames = null;
                // A failure here is only logged, and clientFonts is then null.
                try { clientFontNames = ClientFontNames(); }
                catch (Exception ex) { SupportLog.Warn("ppt", "ClientFontNames failed: " + ex.Message); }

                var backendPayload = OfficeDigests.BuildPowerPoint(activePres, currentSlideIndex);

                return new
                {
                    platform = "powerpoint",
                    sourceType = "presentation",
                    fileName = fileName,
                    backendPayload = backendPayload,
                    slideCount = slideCount,
                    currentSlideIndex = currentSlideIndex,
                    currentSlideText = currentSlideText,
                    allSlidesText = Truncate(allSlidesText, 3000),
                    notes = Truncate(currentNotes, 1000),
                    brand = new
                    {
                        theme = themePayload,
                        clientFonts = clientFontNames
                    }
                };
            }
            catch (Exception ex)
            {
                SupportLog.Warn("ppt", "ReadPowerPoint failed: " + ex.Message);
                return null;
            }
        }
    }
}
