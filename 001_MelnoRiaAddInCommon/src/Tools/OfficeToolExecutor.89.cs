/*
 * Helpers for Outlook mail work through late-bound COM: they flatten a conversation tree into a
 * list, pick the latest received mail that has been sent and has file attachments, and tell
 * whether an attachment is embedded. COM failures are swallowed so that one bad item or property
 * is skipped.
 */
using System;
using System.Text.Json;

using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Windows.Forms;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static object _outlookPickBestFileAttachmentMail(List<object> candidates)
        {
            object best = null;
            DateTime bestRt = DateTime.MinValue;
            foreach (dynamic m in candidates)
            {
                if (InProcessOffice.IsUnsentMail(m)) continue;
                if (_outlookFileAttachmentCount(m) == 0) continue;
                DateTime rt = DateTime.MinValue;
                try { rt = (DateTime)m.ReceivedTime; } catch { }
                // Because of >=, a later candidate wins ties, so when times are equal or
                // unreadable (MinValue) the last qualifying mail in list order is returned.
                if (best == null || rt >= bestRt) { best = m; bestRt = rt; }
            }
            return best;
        }

        private static void _outlookCollectConversationMails(dynamic conv, dynamic simpleItems, List<object> into, int depth)
        {
            // If the first call passes depth 0, at most five levels are walked.
            if (simpleItems == null || depth > 4) return;
            int n;
            try { n = (int)simpleItems.Count; }
            catch { return; }
            // Outlook collections are 1-based, so indices run from 1 to Count.
            for (int i = 1; i <= n; i++)
            {
                dynamic it;
                try { it = simpleItems.Item(i); }
                catch { continue; }
                into.Add(it);
                // Each item's children follow it directly (depth-first); a failed GetChildren just
                // drops that branch.
                try { _outlookCollectConversationMails(conv, conv.GetChildren(it), into, depth + 1); }
                catch { }
            }
        }

        private static bool _outlookIsEmbeddedAttachment(dynamic att)
        {
            try
            {
                dynamic pa = att.PropertyAccessor;
                // Any non-blank value in this MAPI property marks the attachment as embedded.
                if (!string.IsNullOrWhiteSpace(Convert.ToString(pa.GetProperty(
                        "http://schemas.microsoft.com/mapi/proptag/0x3712001F")) ?? "")) return true;
            }
            catch { }
            // Otherwise an attachment Type of 5 or 6 also counts as embedded.
            try { int ty = (int)att.Type; if (ty == 5 || ty == 6) return true; } catch { }
            return false;
        }
    }
}
