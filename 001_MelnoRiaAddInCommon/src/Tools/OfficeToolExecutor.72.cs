/*
 * Builds a plain-text listing of Outlook mails picked by the shared filter helper and returns it
 * as a tool result. Each item is read through late-bound calls. Every property read is wrapped on
 * its own, so an item lacking a field still gets a row with an empty or default value.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _outlookMailList(OfficeToolCall call, dynamic outlook)
        {
            // Reads properties and Body only; never mutates the item.
            string folderLabel;
            // The helper caps the selection at call.MaxResults and reports, through folderLabel,
            // which folder was used for the header.
            dynamic items = _outlookFilteredMails(call, outlook, call.MaxResults, out folderLabel);

            var lines = new List<string>();
            lines.Add(string.Format("mails {0} shown={1} (max {2}, newest first)",
                folderLabel, items.Count, call.MaxResults));

            for (int i = 0; i < items.Count; i++)
            {
                dynamic m = items[i];
                string received = "";
                try { received = ((DateTime)m.ReceivedTime).ToString("yyyy-MM-dd HH:mm"); } catch { }
                bool unread = false;
                try { unread = (bool)m.UnRead; } catch { }
                int flag = 0;
                try { flag = (int)m.FlagStatus; } catch { }
                string body = "";
                try { body = Convert.ToString(m.Body) ?? ""; } catch { }
                // Rows are numbered from 1 (i + 1), and the closing hint tells the caller to pass
                // that number as index with the same filters.
                lines.Add(string.Format(
                    "#{0} received={1} unread={2} flag={3} from={4} subject={5} snippet={6}",
                    i + 1,
                    received,
                    unread ? "true" : "false",
                    OutlookMailQuery.FlagLabel(flag),
                    Convert.ToString(m.SenderName),
                    Convert.ToString(m.Subject),
                    OutlookMailQuery.Snippet(body, 120)));
            }

            // With no matches, the output still has the header, followed by guidance on widening
            // the filter instead of an empty body.
            if (items.Count == 0)
            {
                lines.Add("(no mails match this Outlook-property filter — list without a filter to see the folder, or check folderPath via outlook_folder action=list)");
            }
            else
            {
                lines.Add("Full body of one mail: outlook_mail action=get index=N with the SAME filters.");
            }
            return OfficeToolExecutionResult.Ok(string.Join("\n", lines));
        }

        // Flag status of an item, or 0 when it cannot be read.
        private static int _outlookFlagStatus(dynamic item)
        {
            try { return (int)item.FlagStatus; }
            catch { return 0; }
        }
    }
}
