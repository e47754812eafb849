/*
 * Builds a text summary of the items selected in Outlook's active explorer, reading each item's
 * type, sender, subject, EntryID and body through late-bound COM calls. Up to 25 items are read,
 * and the rows, the open item's EntryID and the full selection count go to
 * OutlookSelectionText.Format. An unreadable property is left empty; other failures return null.
 */
using System;
using System.Collections.Generic;
using MelnoRia.AddIn.Common.Tools;

namespace MelnoRia.AddIn.Common
{
    public static partial class InProcessOffice
    {
        /// <summary>从 COM 视图选择中提取列表（类型、发件人、主题、邮件EntryID、正文）。</summary>
        private static string _outlookListSelectionText(dynamic appObj, dynamic openItem)
        {
            try
            {
                dynamic exp = appObj.ActiveExplorer();
                dynamic sel = exp == null ? null : exp.Selection;
                if (sel == null)
                    return null;
                int n;
                // A Count that cannot be read is treated like no selection.
                try { n = (int)sel.Count; } catch { return null; }
                if (n < 1)
                    return null;

                string parentEntryId = "";
                try
                {
                    // If the open item has no readable EntryID, it stays empty instead of aborting
                    // the list.
                    parentEntryId = Convert.ToString(openItem.EntryID) ?? "";
                }
                catch
                {
                }

                var rows = new List<OutlookSelectionRow>();
                // With 40 items selected, only 25 rows are built, but n = 40 still reaches Format.
                int max = Math.Min(n, 25);
                // COM collections are 1-based, so k runs from 1 to max inclusive.
                for (int k = 1; k <= max; k++)
                {
                    dynamic it = sel[k];
                    string from = "";
                    try { from = Convert.ToString(it.SenderName) ?? ""; } catch { }
                    string subj = "";
                    try { subj = Convert.ToString(it.Subject) ?? ""; } catch { }
                    string entryId = "";
                    try { entryId = Convert.ToString(it.EntryID) ?? ""; } catch { }
                    string body = "";
                    try { body = Convert.ToString(it.Body) ?? ""; } catch { }

                    var row = new OutlookSelectionRow
                    {
                        ItemType = OutlookItemTypeName(it),
                        From = from,
                        Subject = subj,
                        EntryId = entryId,
                        Body = body
                    };

                    rows.Add(row);
                }

                var text = OutlookSelectionText.Format(rows, parentEntryId, n);
                // Whitespace-only output is reported as null, the same as an empty selection.
                return string.IsNullOrWhiteSpace(text) ? null : text;
            }
            catch
            {
                return null;
            }
        }
    }
}
