/*
 * Picks the Outlook mail item an attachment operation should read from, based on a source keyword.
 * For "parent", it returns the open item itself if it is not an unsent draft and has file
 * attachments. Otherwise it walks up to eight conversation parents, then gathers mails from the
 * whole conversation tree and keeps the best candidate, and finally searches open received mails.
 * It throws if every step finds nothing.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        /// <summary>
        /// Only the exact, case-sensitive keywords "open", "selection" and "parent" are accepted;
        /// any other value, including null, throws.
        /// </summary>
        private static object _outlookResolveAttachmentSource(dynamic openItem, string source)
        {
            if (source == "open")
            {
                return openItem;
            }
            if (source == "selection")
            {
                return _outlookExplorerSelectionMail();
            }

            if (source == "parent")
            {
                return _outlookConversationParent(openItem);
            }

            throw new OfficeToolArgumentException(
                "source must be open|parent|selection, got '" + source + "'.");
        }

        private static object _outlookConversationParent(dynamic openItem)
        {
            // A received mail that already carries file attachments is returned as it is, with no
            // conversation lookup.
            if (!InProcessOffice.IsUnsentMail(openItem))
            {
                if (_outlookFileAttachmentCount(openItem) > 0)
                {
                    return openItem;
                }
            }

            try
            {
                dynamic conv = openItem.GetConversation();
                if (conv != null)
                {
                    object from = openItem;
                    // The walk stops after eight hops, so a very deep or cyclic conversation
                    // cannot loop forever; a failing GetParent ends the walk the same way a null
                    // parent does.
                    for (var i = 0; i < 8; i++)
                    {
                        dynamic par = null;
                        try { par = conv.GetParent(from); } catch { }
                        if (par == null)
                        {
                            break;
                        }

                        var parItem = par;
                        if (!InProcessOffice.IsUnsentMail(parItem)
                            && _outlookFileAttachmentCount(parItem) > 0)
                        {
                            return parItem;
                        }

                        from = parItem;
                    }
                }
            }
            catch { }

            // This is the fallback when no direct ancestor qualifies; conversation errors are
            // caught so the open-window search still runs.
            var candidates = new List<object>();
            try
            {
                dynamic conv2 = openItem.GetConversation();
                if (conv2 != null)
                {
                    _outlookCollectConversationMails(
                        conv2,
                        conv2.GetRootItems(),
                        candidates,
                        depth: 0);
                }
            }
            catch { }

            var viaConversation = _outlookPickBestFileAttachmentMail(candidates);
            if (viaConversation != null)
            {
                return viaConversation;
            }

            var opened = _outlookFindOpenReceivedMailWithFiles(openItem);
            if (opened != null)
            {
                return opened;
            }

            throw new OfficeToolArgumentException(
                "No parent mail with file attachments found. Select or open the original mail "
                + "(not only the reply draft), then retry source=parent or source=selection. "
                + "Embedded signature images do not count.");
        }
    }
}
