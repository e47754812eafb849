/*
 * Fetches one Outlook mail by its 1-based position in a filtered list and returns it as
 * newline-separated key=value text. The list is rebuilt by _outlookFilteredMails from the call's
 * filters, so a get lines up with an earlier list only when the same filters are passed. Optional
 * properties fall back to defaults when reading them throws.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _outlookMailGetByIndex(OfficeToolCall call, dynamic outlook)
        {
            string scopeLabel;
            int num = call.RequireInt("index");
            // Math.Max keeps the requested index within the fetched range, e.g. index 30 with
            // MaxResults 20 fetches 30 items.
            dynamic items = _outlookFilteredMails(call, outlook, Math.Max(num, call.MaxResults), out scopeLabel);
            // Index 0, a negative index, or one beyond the fetched count is rejected before any
            // item is read.
            if (num < 1 || num > items.Count)
                throw new OfficeToolArgumentException(
                    string.Format("index={0} out of range 1..{1} for {2}. ", num, items.Count, scopeLabel) +
                    "Run outlook_mail action=list first and repeat the same filters on get.");
            dynamic mail = items[num - 1];

            bool unread = false;
            // Each read has its own try so one failing property leaves its default (false,
            // importance 1, empty text) instead of aborting.
            try { unread = mail.UnRead; } catch { }
            int imp = 1;
            try { imp = (int)mail.Importance; } catch { }
            string receivedLocal = "";
            try
            {
                DateTime rt = (DateTime)mail.ReceivedTime;
                receivedLocal = rt.ToString("yyyy-MM-dd HH:mm");
            }
            catch { }

            string senderEmail = "";
            try
            {
                senderEmail = Convert.ToString(mail.SenderEmailAddress) ?? "";
            }
            catch { }

            string body = "";
            try { body = Convert.ToString(mail.Body) ?? ""; } catch { }

            var lines = new List<string>();
            lines.Add(string.Format("index={0} ({1})", num, scopeLabel));
            // SenderName, To, CC and Subject are read unguarded, so a failure here propagates to
            // the caller.
            lines.Add(string.Format("from={0} <{1}>", Convert.ToString(mail.SenderName), senderEmail));
            lines.Add(string.Format("to={0}", Convert.ToString(mail.To)));
            lines.Add(string.Format("cc={0}", Convert.ToString(mail.CC)));
            lines.Add(string.Format("subject={0}", Convert.ToString(mail.Subject)));
            lines.Add("received=" + receivedLocal + " unread=" + (unread ? "true" : "false") + " " +
                      string.Format("flag={0} ", OutlookMailQuery.FlagLabel(_outlookFlagStatus(mail))) +
                      "importance=" + OutlookMailQuery.ImportanceLabel(imp) + " " +
                      string.Format("attachments={0}", _outlookAttachmentCount(mail)));
            lines.Add("body=");
            // The body is passed through _shorten with a limit of 8000.
            lines.Add(_shorten(body, 8000));
            return OfficeToolExecutionResult.Ok(string.Join("\n", lines));
        }
    }
}
