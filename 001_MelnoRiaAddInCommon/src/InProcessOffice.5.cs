/*
 * Reads Office host content into anonymous objects for callers, returning null when nothing usable
 * is found. For Word, the document and selection are resolved from the host surface and their text
 * trimmed of trailing carriage return, newline and bell characters. The result carries a digest
 * and path, and any exception yields null. Outlook reading tries the surface's window before two
 * resolver fallbacks.
 */
using System;
using MelnoRia.AddIn.Common.Tools;

namespace MelnoRia.AddIn.Common
{
    public static partial class InProcessOffice
    {
        // Outlook item Class == olMail (43). Robust against
        // any exception boxing; callers want a plain bool.
        private static bool _isMailLike(object item)
        {
            try { return Convert.ToInt32(((dynamic)item).Class) == 43; }
            catch
            {
                // Fall back: a MailItem exposes Subject + Body directly.
                try { _ = ((dynamic)item).Subject; _ = ((dynamic)item).Body; return true; }
                catch { return false; }
            }
        }

        private static object ReadWord(object appObj, OfficeHostSurface surface)
        {
            try
            {
                dynamic doc = ResolveWordDocument(appObj, surface);
                if (doc == null) return null;
                // When FullName converts to null the path reuses the title, so path is never null.
                string name = Convert.ToString(doc.Name) ?? "Document";
                string path = Convert.ToString(doc.FullName) ?? name;

                dynamic sel = ResolveWordSelection(appObj, surface);
                // A null selection gives an empty string through the null-conditional read.
                string selText = Convert.ToString(sel?.Text) ?? "";
                selText = selText.TrimEnd('\r', '\n', '\a');

                string context = Convert.ToString(doc.Content?.Text) ?? "";
                context = context.TrimEnd('\r', '\n', '\a');

                // Null only when both texts are blank, so a document with text but no selection is
                // still returned, with selection left null.
                if (string.IsNullOrWhiteSpace(context) && string.IsNullOrWhiteSpace(selText))
                    return null;

                string selectionExcerpt = null;
                if (!string.IsNullOrWhiteSpace(selText))
                {
                    string trimmed = selText.Trim();
                    // After trimming, selections under three characters, such as "ab", are
                    // dropped; longer ones are capped at 4000 by Truncate.
                    if (trimmed.Length >= 3)
                        selectionExcerpt = Truncate(trimmed, 4000);
                }

                return new
                {
                    hostType = "word",
                    objectType = "document",
                    title = name,
                    digest = OfficeDigests.BuildWord(doc),
                    selection = selectionExcerpt,
                    document = new { path = path },
                };
            }
            catch { return null; }
        }

        private static object _outlookReadItem(object appObj, OfficeHostSurface surface)
        {
            // Prefer the item resolved from the surface's own window; otherwise fall
            // back to the explorer selection, then to the open item.
            if (surface?.ParentWindow != null)
            {
                object fromSurface = _outlookSurfaceReadItem(surface.ParentWindow);
                // A null result here falls through to the explorer and open-item resolvers.
                if (fromSurface != null) return fromSurface;
            }
            return ResolveOutlookExplorerSelection(appObj)
                ?? ResolveOutlookOpenItem(appObj, surface);
        }
    }
}
