/*
 * Helpers for Outlook automation through late-bound COM objects. One walks a folder tree
 * depth-first into slash-joined paths up to a cap, one returns the active explorer's current
 * folder only when its default item type is 1, and one compares two folders by EntryID ignoring
 * case. COM failures are swallowed and yield null, false or a skipped subtree.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using MelnoRia.Core;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        /// <summary>递归收集 Folders 集合路径（/ 分隔）</summary>
        private static void _outlookCollectFolders(dynamic folders, string prefix,
            List<string> lines, int max)
        {
            int fc = (int)folders.Count;
            // Outlook collections are 1-based; the cap is checked before each add, so once
            // recursion fills the list every pending sibling loop stops and at most max paths are
            // added.
            for (int j = 1; j <= fc && lines.Count < max; j++)
            {
                dynamic child = folders[j];
                string name = Convert.ToString(child.Name) ?? "";
                string path = string.IsNullOrEmpty(prefix) ? name : prefix + "/" + name;
                lines.Add(path);
                // A child whose subfolders can't be read keeps its own path but adds no
                // descendants.
                try { _outlookCollectFolders(child.Folders, path, lines, max); } catch { }
            }
        }

        /// <summary>
        /// 当前视图为日历（Explorer.CurrentFolder.DefaultItemType == olAppointmentItem=1）时返回该文件夹，否则返回 null。
        /// </summary>
        private static dynamic _outlookActiveCalendarFolder(dynamic outlook)
        {
            try
            {
                dynamic exp = outlook.ActiveExplorer();
                dynamic cur = exp == null ? null : exp.CurrentFolder;
                if (cur == null) return null;
                int dti = (int)cur.DefaultItemType;
                return dti == 1 ? cur : null;
            }
            catch { return null; }
        }

        /// <summary>判断两个 Folder 是否同一（按 EntryID 比较）</summary>
        private static bool _outlookSameFolder(dynamic left, dynamic right)
        {
            try
            {
                string l = Convert.ToString(Convert.ToString(left.EntryID) ?? "") ?? "";
                string r = Convert.ToString(Convert.ToString(right.EntryID) ?? "") ?? "";
                // Folders with empty or unreadable EntryIDs never count as the same.
                return l.Length > 0 && string.Equals(l, r, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }
}
