/*
 * Helpers that copy values from a tool call onto Outlook items and other objects: property bags
 * read from the call under a key, the subject and recipients, and the HTML body. The bag helpers
 * return the lines produced by OfficePropertyBag, or an empty list when the call holds no pairs
 * for the key. The body helper reads the current HTMLBody, combines it with the new HTML and
 * writes the result back.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelnoRia.AddIn.Common.Outlook;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static List<string> _outlookApplyItemBag(dynamic item, OfficeToolCall call, string bagKey, bool requireUnsent)
        {
            var pairs = OfficePropertyBag.Read(call, bagKey, bagKey);
            if (pairs.Count == 0)
            {
                return new List<string>();
            }
            // Every pair is checked for deferredDeliveryTime before Apply runs, so a rejected call
            // leaves the item unchanged.
            if (requireUnsent)
            {
                foreach (var pair in pairs)
                {
                    bool isDeferred = string.Equals(pair.Key, "deferredDeliveryTime", StringComparison.OrdinalIgnoreCase);
                    if (isDeferred && !InProcessOffice.IsUnsentMail(item))
                    {
                        throw new OfficeToolArgumentException("mail.deferredDeliveryTime is only valid on an unsent draft.");
                    }
                }
            }
            return OfficePropertyBag.Apply(item, pairs, bagKey);
        }

        private static List<string> _applyObjectBag(object target, OfficeToolCall call, string bagKey, bool preview)
        {
            var pairs = OfficePropertyBag.Read(call, bagKey, bagKey);
            if (pairs.Count == 0)
            {
                return new List<string>();
            }
            // In preview mode only description lines are built, and the target is never touched.
            if (preview)
            {
                return OfficePropertyBag.PreviewLines(pairs, bagKey);
            }
            return OfficePropertyBag.Apply(target, pairs, bagKey);
        }

        private static void _applyMailSubjectAndRecipients(dynamic mailItem, OfficeToolCall call)
        {
            var subject = call.GetString("subject");
            // A missing or blank subject keeps the item's existing subject.
            if (!string.IsNullOrWhiteSpace(subject))
            {
                mailItem.Subject = subject;
            }
            _applyRecipients(mailItem, call);
        }

        private static void _applyMailBody(dynamic mailItem, string bodyHtml, string position, bool replaceEntireBody)
        {
            // A null HTMLBody becomes an empty string, so the HtmlMail helpers always receive
            // text.
            string current = Convert.ToString(mailItem.HTMLBody) ?? "";
            if (position == "replace")
            {
                // With replaceEntireBody the new HTML becomes the whole body; otherwise only the
                // compose region inside the current body is replaced.
                mailItem.HTMLBody =
                    replaceEntireBody
                        ? HtmlMail.ToHtmlBody(bodyHtml)
                        : HtmlMail.ReplaceComposeInHtmlBody(bodyHtml, current);
                return;
            }
            // Any position other than "replace" or "append", including null or an unknown value,
            // falls through to prepend.
            mailItem.HTMLBody =
                position == "append"
                    ? HtmlMail.AppendDraftToHtmlBody(bodyHtml, current)
                    : HtmlMail.PrependDraftToHtmlBody(bodyHtml, current);
        }
    }
}
