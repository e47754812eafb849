/*
 * Finds an Outlook calendar folder from a slash-separated path whose first part is a store
 * calendar's label. The finder checks each store in order and compares the path with that
 * calendar's label. On a prefix match it hands the rest of the path to the resolver, which goes
 * down one subfolder per segment. The first store that matches wins; no match gives null, while a
 * missing subfolder throws.
 */
using System;
using System.Text.Json;
using System.Windows.Forms;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static dynamic _outlookFindCalendarByLabel(dynamic ns, string path)
        {
            var stores = ns.Stores;
            int storeCount = stores.Count;
            // Outlook collections are 1-based, so the loop runs from 1 to Count.
            for (int i = 1; i <= storeCount; i++)
            {
                dynamic store = stores.Item(i);
                dynamic calendar;
                try
                {
                    calendar = store.GetDefaultFolder(9);
                }
                catch
                {
                    // Stores where this call throws are skipped, not reported.
                    continue;
                }

                string label = (string)_outlookCalendarLabel(ns, calendar);
                if (string.Equals(path, label, StringComparison.OrdinalIgnoreCase))
                    return calendar;

                // For example, with label "Team" and path "team/Projects/Q1", the resolver gets
                // "Projects/Q1".
                string prefix = label + "/";
                if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return _outlookResolveFolderUnder(
                        calendar, path.Substring(prefix.Length), path);
                }
            }

            return null;
        }

        private static dynamic _outlookResolveFolderUnder(dynamic root, string relativePath, string displayPath)
        {
            // Empty segments are dropped, so "team/" or "A//B" resolve as "team" or A then B.
            var parts = relativePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return root;

            dynamic current = root;
            foreach (string segment in parts)
            {
                dynamic match = null;
                var folders = current.Folders;
                int count = folders.Count;
                for (int i = 1; i <= count; i++)
                {
                    dynamic child = folders.Item(i);
                    // The first child whose name matches, ignoring case, is used.
                    if (string.Equals(Convert.ToString(child.Name), segment, StringComparison.OrdinalIgnoreCase))
                    {
                        match = child;
                        break;
                    }
                }

                if (match == null)
                    throw new OfficeToolArgumentException(
                        "Calendar folder '" + segment + "' not found under '" + displayPath + "'. " +
                        "Run outlook_folder action=list folderType=calendar.");

                current = match;
            }

            return current;
        }
    }
}
