/*
 * Turns a folder path or the user's current Outlook view into a mail folder object.
 * _outlookMailScopeFolder picks the scope: an explicit path is resolved through
 * _outlookResolveFolder, otherwise the active explorer's folder is used if it holds mail items,
 * else the default Inbox. It also returns a label naming the chosen folder.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using MelnoRia.Core;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static object _outlookResolveFolder(dynamic ns, string folderPath)
        {
            // Both slash kinds act as separators and empty segments are dropped, so
            // "\\Mailbox\\Inbox//Projects" becomes three segments while "//" becomes none and is
            // rejected.
            string[] parts = folderPath.Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                throw new OfficeToolArgumentException("folderPath is empty.");
            dynamic folder = ns.Folders;
            object cur = null;
            foreach (string seg in parts)
            {
                // Reset for each segment so a match from the previous level cannot count as a
                // match for this one.
                cur = null;
                int n = (int)folder.Count;
                // Outlook folder collections are 1-based, so the loop runs from 1 through Count.
                for (int i = 1; i <= n; i++)
                {
                    dynamic f = folder.Item(i);
                    if (string.Equals(Convert.ToString(f.Name), seg, StringComparison.OrdinalIgnoreCase))
                    {
                        cur = f;
                        break;
                    }
                }
                if (cur == null)
                    throw new OfficeToolArgumentException("Folder '" + seg + "' not found under '" + folderPath + "'. Run outlook_folder action=list.");
                // The next segment is searched among the children of the folder just matched.
                folder = ((dynamic)cur).Folders;
            }
            return cur;
        }

        private static object _outlookMailScopeFolder(dynamic outlook, dynamic ns, string folderPath, out string folderLabel)
        {
            if (!string.IsNullOrWhiteSpace(folderPath))
            {
                folderLabel = folderPath;
                return _outlookResolveFolder(ns, folderPath);
            }
            try
            {
                dynamic ex = outlook.ActiveExplorer();
                object cur = ex?.CurrentFolder;
                if (cur != null)
                {
                    int type = 0;
                    // If reading the item type throws, type stays 0 and the folder is still taken
                    // as a mail folder.
                    try { type = (int)((dynamic)cur).DefaultItemType; } catch { }
                    if (type == 0)
                    {
                        folderLabel = _outlookFolderLabel((dynamic)cur);
                        return cur;
                    }
                }
            }
            catch { }
            // Any failure above falls through to this default-folder lookup.
            dynamic inbox = ns.GetDefaultFolder(6);
            folderLabel = _outlookFolderLabel(inbox);
            return inbox;
        }
    }
}
