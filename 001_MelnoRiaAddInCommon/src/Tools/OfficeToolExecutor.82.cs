/*
 * Builds an Outlook folder label, prefixing the folder name with its store's display name when
 * that can be read.
 */
using System;
using Microsoft.Win32;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static string _outlookFolderLabel(dynamic folder)
        {
            string name = Convert.ToString(folder.Name) ?? "folder";
            string storeName = "";
            // Any error reading the store is ignored, so the label falls back to the bare folder
            // name.
            try { storeName = Convert.ToString(folder.Store.DisplayName) ?? ""; } catch { }
            return string.IsNullOrWhiteSpace(storeName) ? name : storeName + "/" + name;
        }
    }
}
