/*
 * Gathers mail items from one Outlook folder that match the call's filters, newest first, up to
 * maxCount. It takes the session (or the MAPI namespace when Session is null) and resolves the
 * folder through _outlookMailScopeFolder. It builds a DASL restriction with OutlookMailQuery and
 * fills scopeLabel with the effective scope. flaggedOnly is not part of that restriction, so it is
 * checked per item in the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        static System.Collections.Generic.List<object> _outlookFilteredMails(OfficeToolCall call, dynamic outlook, int maxCount, out string scopeLabel)
        {
            dynamic session = outlook.Session;
            if (session == null)
                session = outlook.GetNamespace("MAPI");
            string folderPath = call.GetString("folderPath");
            string defaultFolderPath;
            dynamic scopeFolder = _outlookMailScopeFolder(outlook, session, folderPath, out defaultFolderPath);

            bool unreadOnly = call.TryGetBool("unreadOnly", out bool unreadValue) && unreadValue;
            bool flaggedOnly = call.TryGetBool("flaggedOnly", out bool flaggedValue) && flaggedValue;
            string query = call.GetString("query");
            // A search with no filter at all is rejected here, so it can't fall through to listing
            // the whole folder. flaggedOnly counts as a filter for this check.
            if (call.Action == "search" && !OutlookMailQuery.HasFilter(unreadOnly, call.GetString("importance"),
                call.GetString("fromContains"), call.GetString("subjectContains"),
                call.GetString("receivedAfter"), call.GetString("receivedBefore"), query, flaggedOnly))
                throw new OfficeToolArgumentException("action=search needs query= or another filter (fromContains, subjectContains, unreadOnly, flaggedOnly, importance, receivedAfter/Before).");
            string dasl = OutlookMailQuery.BuildDaslFilter(unreadOnly, call.GetString("importance"),
                call.GetString("fromContains"), call.GetString("subjectContains"),
                call.GetString("receivedAfter"), call.GetString("receivedBefore"), query);
            string tokenList = query == null ? ""
                : string.Join(",", OutlookMailQuery.TokenizeQuery(query));
            // For example, folderPath Inbox with query "a b" yields "folderPath=Inbox tokens=a,b
            // filter=…", depending on how TokenizeQuery splits the query.
            scopeLabel = "folderPath=" + defaultFolderPath
                + (tokenList.Length > 0 ? " tokens=" + tokenList : "")
                + (flaggedOnly ? " flaggedOnly=FlagStatus=2" : "")
                + (dasl.Length > 0 ? " filter=" + dasl : "");
            dynamic filtered = scopeFolder.Items;
            if (dasl.Length > 0) {
                // A Restrict failure is rethrown as an argument error that carries the filter
                // text, so the caller can adjust its input.
                try {
                    filtered = filtered.Restrict(dasl);
                } catch (Exception ex) {
                    throw new OfficeToolArgumentException("Outlook rejected the search filter (" + ex.Message + "). "
                        + "filter=" + dasl);
                }
            }
            // The descending sort makes the first maxCount matches kept by the loop the newest
            // ones.
            filtered.Sort("[ReceivedTime]", true);
            List<object> results = new System.Collections.Generic.List<object>();
            int count = (int)filtered.Count;
            // Outlook item indexes start at 1. A maxCount of zero or less returns an empty list.
            for (int i = 1; i <= count && results.Count < maxCount; i++) {
                dynamic item = filtered.Item(i);
                int itemClass = 0;
                // An item whose Class can't be read keeps 0 and is skipped.
                try { itemClass = (int)item.Class; } catch { }
                if (itemClass != 43) continue;
                if (flaggedOnly && _outlookFlagStatus(item) != 2) continue;
                results.Add(item);
            }
            return results;
        }
    }
}
