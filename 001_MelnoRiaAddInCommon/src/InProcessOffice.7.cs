/*
 * Reads the current Outlook item through the _outlookReadItem delegate and builds an anonymous
 * object. The object holds the item type, the subject, a trimmed and truncated body, an attachment
 * summary, the selection text and details that depend on the type. For an unsent mail, the HTML
 * body is split and the compose part is preferred. Each optional property read has its own try, so
 * a failed read leaves a default value, and any other failure returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelnoRia.AddIn.Common.Outlook;
using MelnoRia.Core;

namespace MelnoRia.AddIn.Common
{
    public static partial class InProcessOffice
    {
        /// <summary>
        /// Returns null when no item is read, when both the focused body and the subject are blank,
        /// or on any uncaught exception.
        /// </summary>
        private static object ReadOutlook(object appObj, OfficeHostSurface surface)
        {
            try
            {
                dynamic item = _outlookReadItem(appObj, surface);
                if (item == null) return null;

                string type = OutlookItemTypeName(item);
                string subject = Convert.ToString(item.Subject) ?? "";

                // Only mail is checked for unsent state, so every other type gets canSend false.
                bool unsent = type == "mail" && IsUnsentMail(item);
                string body = "";
                if (type == "mail")
                {
                    try { body = Convert.ToString(item.HTMLBody) ?? ""; } catch { }
                }
                string focused;
                // For an unsent mail, the first part of the split HTML is used, falling back to
                // the whole HTML body when that part is blank. All other items use the plain-text
                // Body.
                if (unsent && !string.IsNullOrWhiteSpace(body))
                {
                    var split = HtmlMail.SplitComposeAndQuote(body);
                    var compose = split.Item1;
                    focused = Truncate(
                        (string.IsNullOrWhiteSpace(compose) ? body : compose).Trim(),
                        OpenItemBodyMaxChars
                    );
                }
                else
                {
                    focused = Truncate(
                        (Convert.ToString(item.Body) ?? "").Trim(),
                        OpenItemBodyMaxChars
                    );
                }
                if (string.IsNullOrWhiteSpace(focused) && string.IsNullOrWhiteSpace(subject)) return null;

                string entryId = "";
                try { entryId = Convert.ToString(item.EntryID) ?? ""; } catch {}
                // When EntryID is blank or unreadable, the id becomes "subject:" plus the subject,
                // so a subject "Hi" gives "subject:Hi".
                string idPart = !string.IsNullOrWhiteSpace(entryId) ? entryId : "subject:" + subject;

                var attachmentLines = new List<string>();
                try
                {
                    int n = (int)item.Attachments.Count;
                    // Attachments are indexed from 1. At most 20 non-empty file names are kept,
                    // and blank names don't count toward that limit.
                    for (int i = 1; i <= n && attachmentLines.Count < 20; i++)
                    {
                        string fn = Convert.ToString(item.Attachments.Item(i).FileName) ?? "";
                        if (fn.Length > 0) attachmentLines.Add(fn);
                    }
                }
                catch {}
                // summary is null, not empty, when no file names were collected.
                string summary = attachmentLines.Count > 0
                    ? "attachments:\n  " + string.Join("\n  ", attachmentLines)
                    : null;

                string categories = "";
                try { categories = Convert.ToString(item.Categories) ?? ""; } catch {}
                string selText = _outlookListSelectionText(appObj, item);
                MelnoRia.Core.Logging.SupportLog.Info(
                    "outlook",
                    "read type=" + type +
                    " subject=" + Truncate(subject, 80) +
                    " " + (string.IsNullOrWhiteSpace(selText) ? "selection=none" : selText.Split('\n')[0]));

                object details;
                if (type == "appointment")
                {
                    string start = "", end = "", location = "";
                    // Times use the round-trip "o" format, and a failed read leaves an empty
                    // string.
                    try { start = ((DateTime)item.Start).ToString("o"); }
                    catch { }
                    try { end = ((DateTime)item.End).ToString("o"); }
                    catch { }
                    try { location = Convert.ToString(item.Location) ?? ""; }
                    catch { }
                    details = new { idPart, type, start, end, location, categories };
                }
                else
                {
                    // Items that are not appointments carry canSend and the attachment list
                    // instead of times and location.
                    bool canSend = unsent;
                    details = new { idPart, canSend, attachmentLines, categories };
                }
                return new
                {
                    app = "outlook",
                    type = type,
                    subject = subject,
                    body = focused,
                    summary = summary,
                    selection = selText,
                    details = details
                };
            }
            catch { return null; }
        }
    }
}
