/*
 * Supports Outlook tool calls by counting a mail item's non-embedded attachments, resolving which
 * attachment a call means by 1-based index or by file name, and listing or appending HTML
 * signatures from the Microsoft\Signatures folder under application data. Attachments are reached
 * through late-bound COM objects indexed from 1. The signature action checks its arguments and the
 * preview flag before it touches the compose item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace MelnoRia.AddIn.Common.Tools;

public static partial class OfficeToolExecutor
{
    /// <summary>
    /// Counts the attachments that _outlookIsEmbeddedAttachment does not flag as embedded, so three
    /// attachments with one embedded gives 2. Any COM failure returns 0 instead of throwing.
    /// </summary>
    private static int _outlookFileAttachmentCount(dynamic item)
    {
        try
        {
            dynamic atts = item.Attachments;
            int total = atts.Count;
            int count = 0;
            // Outlook collections are 1-based, so the loop runs from 1 to Count inclusive.
            for (int i = 1; i <= total; i++)
            {
                if (_outlookIsEmbeddedAttachment(atts.Item(i)))
                    continue;
                count++;
            }
            return count;
        }
        catch
        {
            return 0;
        }
    }

    private static int _outlookResolveAttachmentIndex(
        dynamic attachments, int count, OfficeToolCall call, bool preferFile = false)
    {
        if (call.TryGetDouble("index", out var idxD))
        {
            // A fractional index is truncated, so 2.7 becomes 2 before the range check.
            int idx = (int)idxD;
            if (idx < 1 || idx > count)
            {
                throw new OfficeToolArgumentException(
                    $"attachment index={idx} out of range 1..{count}. Run action=list.");
            }
            return idx;
        }
        string name = call.GetString("name");
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new OfficeToolArgumentException("index or name is required.");
        }
        // Names match case-insensitively. match keeps the first hit of any kind and fileMatch
        // keeps the first hit that is not embedded.
        int? match = null;
        int? fileMatch = null;
        for (int i = 1; i <= count; i++)
        {
            dynamic att = attachments.Item(i);
            if (string.Equals(Convert.ToString(att.FileName) ?? "", name, StringComparison.OrdinalIgnoreCase))
            {
                match ??= i;
                if (!_outlookIsEmbeddedAttachment(att))
                    fileMatch ??= i;
            }
        }
        // If #1 and #2 are both named a.png and #1 is embedded, preferFile returns 2 and otherwise
        // 1.
        if (preferFile && fileMatch != null)
            return fileMatch.Value;
        if (match != null)
            return match.Value;
        throw new OfficeToolArgumentException(
            "No attachment named '" + name + "'. Run outlook_attachment action=list.");
    }

    private static OfficeToolExecutionResult _outlookSignature(OfficeToolCall call, OfficeHostSurface surface)
    {
        call.RequireAction("list", "apply");
        call.ValidateProperties("name");
        string sigDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Signatures");

        if (call.Action == "list")
        {
            var names = new List<string>();
            // A missing folder gives signatures=0 rather than an error.
            if (Directory.Exists(sigDir))
            {
                foreach (string htm in Directory.GetFiles(sigDir, "*.htm"))
                {
                    names.Add(Path.GetFileNameWithoutExtension(htm));
                }
            }
            return OfficeToolExecutionResult.Ok(
                $"signatures={names.Count}\n" + string.Join("\n", names));
        }

        string name = call.RequireString("name");
        string path = Path.Combine(sigDir, name + ".htm");
        if (!File.Exists(path))
        {
            throw new OfficeToolArgumentException(
                "Signature '" + name + "' not found. Run outlook_signature action=list.");
        }
        // Only the .htm variant is read, and it is decoded as UTF-8.
        string sigHtml = File.ReadAllText(path, Encoding.UTF8);

        // Preview returns before _requireMailItem is called.
        if (call.Preview)
        {
            return OfficeToolExecutionResult.Preview(
                "would insert signature '" + name + "' into compose body");
        }

        dynamic item = _requireMailItem(surface);
        string body = Convert.ToString(item.HTMLBody) ?? "";
        // The signature HTML is passed in as the draft to append to the existing body.
        item.HTMLBody = MelnoRia.AddIn.Common.Outlook.HtmlMail.AppendDraftToHtmlBody(sigHtml, body);
        return OfficeToolExecutionResult.Ok("signatureApplied name=" + name);
    }
}
