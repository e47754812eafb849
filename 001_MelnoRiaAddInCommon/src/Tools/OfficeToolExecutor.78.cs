/*
 * Lists and resolves Outlook calendar folders through late-bound calls.
 * _outlookListCalendarFolders walks each store's default calendar (folder id 9) and its subfolders
 * into a list capped at max and deduplicated case-insensitively, then puts the active calendar's
 * label first if it is missing. _outlookCalendarFolder maps a user path to a folder, trying in
 * turn the active or primary calendar for a blank path, aliases of the primary, paths under the
 * primary, a label search and a fallback under the primary.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using MelnoRia.AddIn.Common;
using MelnoRia.Core;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// Binding uses <c>dynamic</c> against the running Office instances.
    /// </summary>
    public static partial class OfficeToolExecutor
    {
        private static List<string> _outlookListCalendarFolders(dynamic outlook, dynamic ns, int max)
        {
            var lines = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            void AddLine(string label)
            {
                // A duplicate label is dropped without using up any of the max slots.
                if (lines.Count < max && seen.Add(label))
                    lines.Add(label);
            }

            dynamic stores = ns.Stores;
            int storeCount = (int)stores.Count;
            for (int si = 1; si <= storeCount && lines.Count < max; si++)
            {
                dynamic store = stores.Item(si);
                dynamic calendar;
                try
                {
                    // Stores that throw here have no usable calendar and are skipped.
                    calendar = store.GetDefaultFolder(9);
                }
                catch { continue; }

                string label = _outlookCalendarLabel(ns, calendar);
                AddLine(label);
                // Subfolder labels bypass AddLine, so they are added to seen afterwards for the
                // later duplicate and primary checks.
                int before = lines.Count;
                _outlookCollectFolders(calendar.Folders, label, lines, max);
                for (int n = before; n < lines.Count; n++)
                    seen.Add(lines[n]);
            }

            string primary = _outlookActiveCalendarLabel(outlook, ns);
            // This insert can leave the list holding max + 1 entries.
            if (!seen.Contains(primary))
                lines.Insert(0, primary);

            return lines;
        }

        private static object _outlookCalendarFolder(dynamic outlook, dynamic ns, string folderPath)
        {
            dynamic primary = ns.GetDefaultFolder(9);
            if (string.IsNullOrWhiteSpace(folderPath))
                return _outlookActiveCalendarFolder(outlook) ?? primary;

            // With primary "Calendar", "Calendar\Team" becomes "Calendar/Team", and the next
            // branch resolves "Team" beneath the primary.
            string path = folderPath.Trim().Replace('\\', '/');
            string primaryStr = Convert.ToString(primary.Name)
                                 ?? "Calendar";

            if (string.Equals(path, primaryStr, StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, "calendar", StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, "default", StringComparison.OrdinalIgnoreCase))
                return primary;

            string primaryPrefix = primaryStr + "/";
            if (path.StartsWith(primaryPrefix, StringComparison.OrdinalIgnoreCase))
                return _outlookResolveFolderUnder(primary, path.Substring(primaryPrefix.Length), path);

            object resolved = _outlookFindCalendarByLabel(ns, path);
            if (resolved != null)
                return resolved;

            return _outlookResolveFolderUnder(primary, path, path);
        }
    }
}
