using System;

namespace MelnoRia.AddIn.Common.Outlook
{
    /// <summary>
    /// Pure decision logic for writing mail drafts into Outlook.
    /// </summary>
    internal static class OutlookCompose
    {
        /// <summary>
        /// True when a reply/replyAll/forward request should write into the item that is open
        /// instead of creating a new draft: that item is already an unsent compose (the user is
        /// in a reply window), and replying to a draft would quote the draft itself.
        /// </summary>
        /// <param name="kind">reply, replyAll, forward or new (new always makes a new item).</param>
        /// <param name="openItemUnsent">The open item is an unsent mail.</param>
        public static bool CreateShouldReuseOpenCompose(string kind, bool openItemUnsent)
        {
            if (!openItemUnsent)
                return false;

            // Ordinal: the kinds come from GetEnum in their canonical spelling.
            return string.Equals(kind, "reply", StringComparison.Ordinal)
                || string.Equals(kind, "replyAll", StringComparison.Ordinal)
                || string.Equals(kind, "forward", StringComparison.Ordinal);
        }

        /// <summary>
        /// An update changes only an unsent draft/compose; a received (sent) mail is never
        /// rewritten.
        /// </summary>
        public static bool UpdateAllowedOnOpenItem(bool openItemUnsent)
        {
            return openItemUnsent;
        }
    }
}
