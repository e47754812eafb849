/*
 * Builds a slash-separated label for an Outlook calendar folder by walking up its parents until it
 * reaches the default calendar (folder type 9) or leaves calendar-type folders, then reversing the
 * collected names. The label for the active calendar reuses that walk and falls back to the
 * default calendar's name.
 */
using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static string _outlookCalendarLabel(dynamic ns, dynamic folder)
        {
            dynamic defaultFolder = ns.GetDefaultFolder(9);
            string fallback = Convert.ToString(defaultFolder.Name) ?? "Calendar";
            var parts = new List<string>();
            dynamic? current = folder;
            // The walk is capped at 20 levels; if the cap is hit, only the names collected so far
            // are joined.
            for (int i = 0; i < 20; i++)
            {
                if (_outlookSameFolder(current, defaultFolder))
                {
                    // A subfolder "Team" under a default calendar named "Calendar" gives
                    // ["Team","Calendar"], which reverses to "Calendar/Team".
                    parts.Add(fallback);
                    parts.Reverse();
                    return string.Join("/", parts);
                }

                string name = Convert.ToString(current.Name) ?? "";
                parts.Add(name);
                dynamic? parent = null;
                try { parent = current.Parent; } catch { parent = null; }
                if (parent == null) break;

                int itemType = -1;
                try { itemType = (int)parent.DefaultItemType; } catch { itemType = -1; }
                // A parent whose default item type isn't 1 (appointments) ends the walk; the store
                // name is prefixed unless it matches the folder name.
                if (itemType != 1)
                {
                    string storeName = "";
                    try { storeName = Convert.ToString(current.Store.DisplayName) ?? ""; } catch { }
                    if (!string.IsNullOrWhiteSpace(storeName) && !string.Equals(storeName, name, StringComparison.OrdinalIgnoreCase))
                        parts.Add(storeName);
                    break;
                }

                current = parent;
            }

            parts.Reverse();
            return string.Join("/", parts);
        }

        private static string _outlookActiveCalendarLabel(dynamic outlook, dynamic ns)
        {
            dynamic? active = _outlookActiveCalendarFolder(outlook);
            if (active != null) return _outlookCalendarLabel(ns, active);
            // With no active calendar folder, the default calendar's bare name is used.
            return Convert.ToString(ns.GetDefaultFolder(9).Name) ?? "Calendar";
        }
    }
}
