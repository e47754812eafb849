
/*
 * Finds the Outlook mail item bound to the calling pane and copies a tool call's to, cc and bcc
 * arguments onto it via late-bound property sets.
 */
namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        // A resolved (surface-bound) mail item or throw.
        static object _requireMailItem(OfficeHostSurface surface)
        {
            object app = InProcessOffice.ResolveApplication("outlook");
            object mailItem = InProcessOffice.ResolveOutlookMailItem(app, surface);
            // A missing item becomes an argument error, so callers need no null check.
            if (mailItem == null)
                throw new OfficeToolArgumentException(
                    "No open Outlook mail for this pane (inline reply, inspector or selection).");
            return mailItem;
        }

        static void _applyRecipients(object mailItem, OfficeToolCall call)
        {
            // Blank or missing arguments leave that recipient field unchanged rather than clearing
            // it.
            var to = call.GetString("to");
            if (!string.IsNullOrWhiteSpace(to)) ((dynamic)mailItem).To = to;
            var cc = call.GetString("cc");
            if (!string.IsNullOrWhiteSpace(cc)) ((dynamic)mailItem).CC = cc;
            var bcc = call.GetString("bcc");
            if (!string.IsNullOrWhiteSpace(bcc)) ((dynamic)mailItem).BCC = bcc;
        }
    }
}
