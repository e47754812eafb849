/*
 * Handles an Excel comment tool call by listing comments on the active sheet, or by reading,
 * creating, updating or deleting the comment on a single cell. The action and permitted properties
 * are checked first. List needs no address, get and delete need only the address, and create and
 * update also need text. In preview mode, delete, create and update return a description without
 * touching the workbook.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        // =============================================================
        //   Excel comments
        // =============================================================
        private static OfficeToolExecutionResult _excelComment(OfficeToolCall call, dynamic app, dynamic wb)
        {
            call.RequireAction("list", "get", "create", "update", "delete");
            call.ValidateProperties("address", "text");

            if (call.Action == "list")
            {
                var rows = new List<string>();
                dynamic comments = app.ActiveSheet.Comments;
                int count = (int)comments.Count;
                // Excel collections are 1-based, and the loop stops once MaxResults rows are
                // collected, so 50 comments with MaxResults 10 yields 10 rows.
                for (int i = 1; i <= count && rows.Count < call.MaxResults; i++)
                {
                    dynamic c = comments.Item(i);
                    string addr = "";
                    // The address is read in relative form (B2 rather than $B$2), and a failure
                    // leaves it empty so one bad comment does not abort the listing.
                    try { addr = Convert.ToString(c.Parent.Address[false, false]) ?? ""; } catch { }
                    string txt = "";
                    try { txt = Convert.ToString(c.Text()) ?? ""; } catch { }
                    rows.Add("address=" + addr + " text=" + _shorten(txt, 80));
                }
                // The count reports rows returned, not the sheet's total comments.
                return OfficeToolExecutionResult.Ok("comments=" + rows.Count + "\n" + string.Join("\n", rows));
            }

            string a = call.RequireString("address");
            // Only the top-left cell is used, so "B2:D4" targets B2.
            dynamic c0 = _excelResolveRange(wb, app, a).Cells[1, 1];

            if (call.Action == "get")
            {
                dynamic comment = c0.Comment;
                if (comment == null) return OfficeToolExecutionResult.Ok("address=" + a + "\ncomment=<none>");
                return OfficeToolExecutionResult.Ok("address=" + a + "\ntext=" + (Convert.ToString(comment.Text()) ?? ""));
            }

            if (call.Action == "delete")
            {
                if (call.Preview) return OfficeToolExecutionResult.Preview("would delete comment at " + a);
                if (c0.Comment != null) c0.Comment.Delete();
                return OfficeToolExecutionResult.Ok("commentDeleted address=" + a);
            }

            string t = call.RequireString("text");
            if (call.Preview) return OfficeToolExecutionResult.Preview("would " + call.Action + " comment at " + a + ": " + _shorten(t, 60));

            if (call.Action == "create")
            {
                // Create replaces any existing comment rather than keeping it.
                if (c0.Comment != null) c0.Comment.Delete();
                c0.AddComment(t);
            }
            else
            {
                // Update adds a comment when none exists, so it works on empty cells too.
                if (c0.Comment == null) c0.AddComment(t);
                else c0.Comment.Text(t);
            }
            return OfficeToolExecutionResult.Ok("comment" + (call.Action == "create" ? "Created" : "Updated") + " address=" + a);
        }
    }
}
