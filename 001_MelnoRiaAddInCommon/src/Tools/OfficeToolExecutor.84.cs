/*
 * Saves the current Outlook mail as a .msg file in a new export folder and returns the file as an
 * artifact. A separate helper counts a mail item's attachments and reports zero on any failure.
 * Export rejects preview and any format other than msg before it reads the mail.
 */
using System;
using System.IO;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _outlookMailExport(OfficeToolCall call, OfficeHostSurface surface)
        {
            if (call.Preview)
            {
                throw new OfficeToolArgumentException(
                    "preview has no meaning for an export — it copies the mail and changes nothing.");
            }
            // A missing format defaults to msg, and case and surrounding spaces are ignored, so "
            // MSG " passes.
            var format = (call.GetString("format") ?? "msg").Trim().ToLowerInvariant();
            if (format != "msg")
            {
                throw new OfficeToolArgumentException("outlook_mail export format must be msg.");
            }

            dynamic mail = _requireMailItem(surface);
            string subject = (string)Convert.ToString(mail.Subject) ?? "mail";
            string path = Path.Combine(
                OfficeFileExport.NewFolder(),
                OfficeFileExport.DestinationName(subject + ".msg", "mail.msg"));
            // If the destination name no longer ends in .msg, its extension is replaced so that
            // SaveAs gets a .msg path.
            if (!path.EndsWith(".msg", StringComparison.OrdinalIgnoreCase))
            {
                path = Path.ChangeExtension(path, ".msg");
            }
            // olMSG = 3
            mail.SaveAs(path, 3);
            return OfficeFileExport.OkWithArtifact(
                path, "exported=1 format=msg name=" + Path.GetFileName(path));
        }


        private static int _outlookAttachmentCount(object mailItem)
        {
            // Any failure to read the count, such as an object with no Attachments, yields 0
            // instead of an exception.
            try
            {
                dynamic mail = mailItem;
                return (int)mail.Attachments.Count;
            }
            catch
            {
                return 0;
            }
        }
    }
}
