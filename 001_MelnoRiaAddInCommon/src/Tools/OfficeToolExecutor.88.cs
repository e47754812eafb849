/*
 * Picks a received Outlook mail with file attachments from what the user has open: the first
 * selected item in the active explorer and the current item of each open inspector. Unsent
 * candidates and those without file attachments are skipped. A candidate in the same conversation
 * as openItem wins; otherwise the latest-received candidate is returned. Returns null if Outlook
 * cannot be resolved or nothing qualifies.
 */
using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static object _outlookFindOpenReceivedMailWithFiles(object openItem)
        {
            dynamic app = InProcessOffice.ResolveApplication("outlook");
            if (app == null) return null;
            string wantedConv = null;
            try
            {
                // If openItem has no readable ConversationID, wantedConv stays null and only the
                // fallback choice applies.
                wantedConv = Convert.ToString(((dynamic)openItem).ConversationID);
            }
            catch
            {
            }
            List<object> candidates = new List<object>();
            try
            {
                dynamic explorer = app.ActiveExplorer();
                dynamic selection = explorer == null ? null : explorer.Selection;
                if (selection != null && (int)selection.Count >= 1)
                {
                    // Outlook collections are 1-based, so this takes the first selected item only.
                    dynamic item = selection[1];
                    if (InProcessOffice.IsMailItem(item))
                        candidates.Add(item);
                }
            }
            catch
            {
            }
            try
            {
                dynamic inspectors = app.Inspectors;
                int count = (int)inspectors.Count;
                for (int i = 1; i <= count; i++)
                {
                    try
                    {
                        // An inspector that throws is skipped without ending the loop.
                        dynamic item = inspectors[i].CurrentItem;
                        if (InProcessOffice.IsMailItem(item))
                            candidates.Add(item);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            object exactMatch = null;
            DateTime exactLatest = DateTime.MinValue;
            object fallback = null;
            DateTime fallbackLatest = DateTime.MinValue;
            foreach (dynamic candidate in candidates)
            {
                if (InProcessOffice.IsUnsentMail(candidate)) continue;
                if (_outlookFileAttachmentCount(candidate) == 0) continue;
                bool sameConversation = false;
                if (!string.IsNullOrWhiteSpace(wantedConv))
                {
                    try
                    {
                        sameConversation = string.Equals(
                            Convert.ToString(candidate.ConversationID),
                            wantedConv,
                            StringComparison.OrdinalIgnoreCase);
                    }
                    catch
                    {
                    }
                }

                // An unreadable ReceivedTime leaves MinValue, so that candidate ranks oldest but
                // still wins when it is the only one.
                DateTime latest = DateTime.MinValue;
                try
                {
                    latest = (DateTime)candidate.ReceivedTime;
                }
                catch
                {
                }
                if (sameConversation)
                {
                    // Because of >=, ties go to the later candidate, so an inspector item beats
                    // the selected item with the same time.
                    if (exactMatch == null || latest >= exactLatest)
                    {
                        exactMatch = candidate;
                        exactLatest = latest;
                    }
                }
                // Every filtered candidate also competes here, so fallback is non-null whenever
                // any candidate passed.
                if (fallback == null || latest >= fallbackLatest)
                {
                    fallback = candidate;
                    fallbackLatest = latest;
                }
            }
            return exactMatch ?? fallback;
        }
    }
}
