/*
 * Builds a short text label for the active Office host (the Word document name or the Outlook
 * item's kind and subject), trims long text with a visible marker, and lists installed font family
 * names. The label falls back to the plain host name whenever the host application, document or
 * item is missing or any step throws. Font names are gathered once into a shared static cache.
 */
using System;
using System.Linq;

namespace MelnoRia.AddIn.Common
{
    public static partial class InProcessOffice
    {
        private static string TryContextLabelLight(OfficeHostSurface surface)
        {
            try
            {
                var hostApp = OfficeHostContext.Application;
                if (hostApp == null)
                    return OfficeHostContext.Host;

                if (OfficeHostContext.Host == "word")
                {
                    // No document yields just "word"; a missing Name gives "word: Document".
                    dynamic doc = ResolveWordDocument(hostApp, surface);
                    if (doc == null) return "word";
                    string name = Convert.ToString(doc.Name) ?? "Document";
                    return "word: " + name;
                }

                if (OfficeHostContext.Host == "outlook")
                {
                    dynamic open = ResolveOutlookOpenItem(hostApp, surface);
                    if (open == null) return "outlook";
                    string subject = Convert.ToString(open.Subject) ?? "";
                    string kind = OutlookItemTypeName(open);
                    // With kind "mail" and subject "Hi" the label is "outlook: Hi"; for another
                    // kind k it is "outlook k: Hi", and a blank subject drops the colon part.
                    if (string.IsNullOrWhiteSpace(subject))
                        return kind == "mail" ? "outlook" : "outlook " + kind;
                    return kind == "mail" ? "outlook: " + subject : "outlook " + kind + ": " + subject;
                }

                return OfficeHostContext.Host;
            }
            catch
            {
                // Any exception from the dynamic host calls falls back to the host name.
                return OfficeHostContext.Host;
            }
        }

        private static string Truncate(string value, int max)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= max) return value;
            // With max 4 and a 10-character value, the first 4 characters are kept and the marker
            // is appended on a new line, so the result is longer than max.
            return value.Substring(0, max) + "\n…[truncated]";
        }

        public static string[] ClientFontNames()
        {
            // Later calls return the same cached array instance.
            if (_cachedClientFonts != null)
                return _cachedClientFonts;

            using (var installed = new System.Drawing.Text.InstalledFontCollection())
            {
                // Blank names are dropped, and names that differ only in case are merged before
                // sorting.
                _cachedClientFonts = installed.Families
                    .Select(family => family.Name)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                return _cachedClientFonts;
            }
        }
    }
}
