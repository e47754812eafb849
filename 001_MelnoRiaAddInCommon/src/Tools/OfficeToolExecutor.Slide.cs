/*
 * Helpers for the PowerPoint slide tools: writing speaker notes onto a slide's notes page, turning
 * a shape-type name from tool input into an integer shape code, and turning a shape's numeric Type
 * back into a readable label. Notes writing tries two routes in turn, and only a failure of the
 * second is reported to the caller. Unknown shape names throw, while unknown Type values fall back
 * to a generic label.
 */
using System;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        /// <summary>
        /// A null notes value is written as an empty string, so passing null clears the notes.
        /// </summary>
        private static void _powerpointSetNotes(dynamic slide, string notes)
        {
            // Write through the second placeholder of the slide's notes page
            // (the first one is the slide image, the second the notes body).
            try {
                slide.NotesPage.Shapes.Placeholders.Item(2).TextFrame.TextRange.Text = notes ?? "";
                return;
            } catch { /* fall through */ }

            // Retry with the second shape of the notes page itself.
            try {
                // Any error from the first attempt is discarded, so only this attempt's exception
                // message reaches the caller.
                slide.NotesPage.Shapes.Item(2).TextFrame.TextRange.Text = notes ?? "";
                return;
            } catch (Exception ex) {
                throw new OfficeToolArgumentException("Cannot write speaker notes: " + ex.Message);
            }
        }

        private static int _autoShapeTypeFor(string shapeType)
        {
            // Matching ignores case and surrounding spaces, so " RoundRect " becomes "roundrect"
            // and returns 5.
            switch (shapeType.Trim().ToLowerInvariant())
            {
                case "rect":        return 1;
                case "roundrect":   return 5;
                case "oval":        return 9;
                case "diamond":     return 4;
                case "triangle":    return 7;
                case "rightarrow":  return 33;
                case "leftarrow":   return 34;
                case "uparrow":     return 35;
                case "downarrow":   return 36;
                case "chevron":     return 52;
                case "hexagon":     return 10;
                case "star5":       return 92;
                default:
                    throw new OfficeToolArgumentException($"Unknown shapeType '{shapeType}'. Use rect|roundRect|oval|diamond|triangle|rightArrow|leftArrow|upArrow|downArrow|chevron|hexagon|star5|textbox|line (PowerPoint also: connector).");
            }
        }

        private static string _shapeTypeLabel(object shape)
        {
            int t;
            // A shape without a readable Type, or one whose Type cannot be cast to int, is
            // labelled "unknown" instead of throwing.
            try { t = (int)((dynamic)shape).Type; }
            catch { return "unknown"; }
            // Map the common Type constants to friendly names.
            switch (t)
            {
                case 1:  return "autoShape";
                case 2:  return "callout";
                case 3:  return "chart";
                case 4:  return "comment";
                case 5:  return "freeform";
                case 6:  return "group";
                case 9:  return "line";
                case 13: return "picture";
                case 14: return "placeholder";
                case 15: return "textEffect";
                case 16: return "media";
                case 17: return "textBox";
                case 19: return "table";
                case 24: return "smartArt";
                // Values not listed keep their number, so Type 7 gives "type7".
                default: return $"type{t}";
            }
        }
    }
}
