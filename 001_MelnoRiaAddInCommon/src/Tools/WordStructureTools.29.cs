/*
 * Runs one comment-tool call against a Word document through late-bound COM calls. It first counts
 * the document's comments and, with a revision map, keeps only those not deleted under Track
 * Changes. list and get report those live comments, plus a note counting the revision-deleted
 * ones. create either adds a reply to an existing comment or adds one comment per insertion range.
 * delete, apply and update act on a single resolved live comment, and return a preview message
 * instead of acting when the call is a preview.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.IO.Compression;
using Microsoft.CSharp;
using System.Runtime.CompilerServices;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        private static OfficeToolExecutionResult _comment(OfficeToolCall call, object doc, object selection)
        {
            // Unknown actions are rejected here, before the document is touched, because the
            // branches below send any action that is not list, get, create, delete or apply on to
            // update.
            call.RequireAction("list", "get", "create", "update", "apply", "delete");
            call.ValidateProperties("text", "resolved", "replyToIndex", "position");

            dynamic d = (dynamic)doc;
            WordRevisionMap map = WordRevisionMap.Read(d);
            int count = Convert.ToInt32(d.Comments.Count);
            Func<int, dynamic> rangeFn = delegate(int i) { dynamic di = (dynamic)doc; return di.Comments.Item(i).Scope; };
            // Built from the full comment count, each comment's scope range and the revision map,
            // so later lookups only reach comments that are not revision-deleted.
            List<int> liveIndexes = WordTargets.LiveIndexes(count, rangeFn, map);
            Func<int, string> textFn = delegate(int i) { dynamic di = (dynamic)doc; return WordTargets.ReadText(di.Comments.Item(i).Range); };

            if (call.Action == "list" || call.Action == "get")
            {
                // Comments that are not live are counted as revision-deleted; for example, 5
                // comments with 2 live gives revisionDeletedComments=3.
                int deletedComments = (int)d.Comments.Count - liveIndexes.Count;
                if (liveIndexes.Count == 0)
                {
                    // No live comments. If there are revision-deleted ones,
                    // return zero comments plus a revisionDeletedComments= note.
                    if (deletedComments > 0)
                    {
                        return OfficeToolExecutionResult.Ok(
                            "comments=0\nrevisionDeletedComments=" + deletedComments + " "
                            + "(Track Changes deletion — hidden in Final view, not live.)");
                    }
                    // Fails only when the document has no comments at all, live or
                    // revision-deleted.
                    return OfficeToolExecutionResult.Fail("No comments.");
                }
                var lines = new List<string> { "comments=" + liveIndexes.Count };
                if (deletedComments > 0)
                {
                    lines.Add("revisionDeletedComments=" + deletedComments + " "
                        + "(Track Changes deletion — hidden in Final view, not live.)");
                }
                if (call.Action == "get")
                {
                    // get resolves a single live comment and returns the count line, the optional
                    // deleted note, and that one comment's line.
                    int index = _resolveLiveOm(call, liveIndexes, textFn, "comment");
                    lines.Add(WordTargets.FindLine(textFn(index), _commentState(d, index)));
                    return OfficeToolExecutionResult.Ok(String.Join("\n", lines));
                }
                // The list stops at MaxResults; with 10 live comments and MaxResults 3, only the
                // first three in liveIndexes order appear, while the header still says
                // comments=10.
                for (int i = 0; i < liveIndexes.Count && i < call.MaxResults; i++)
                {
                    int index = liveIndexes[i];
                    lines.Add(WordTargets.FindLine(textFn(index), _commentState(d, index)));
                }
                return OfficeToolExecutionResult.Ok(String.Join("\n", lines));
            }

            if (call.Action == "create")
            {
                string text = call.RequireString("text");
                if (call.HasProperty("replyToIndex"))
                {
                    // A reply targets an existing comment and carries no position.
                    int parent = call.RequireInt("replyToIndex");
                    // The parent index is used as given rather than looked up in liveIndexes, and
                    // a revision-deleted parent is rejected before the preview check.
                    WordRevisionMap.RejectIfDeleted(d.Comments.Item(parent).Scope);
                    if (call.Preview) return OfficeToolExecutionResult.Preview("would reply to comment #" + parent);
                    ((dynamic)doc).Comments.Item(parent).Replies.Add(text);
                    return OfficeToolExecutionResult.Ok("commentReplyCreated parent=" + parent);
                }
                // A new comment is added on each range from _insertRanges, and the delegate
                // captures the same text for all of them.
                List<object> ranges = _insertRanges(d, (dynamic)selection, call);
                return _insertEach(call, ranges, "commentCreated",
                    "comment \"" + _shorten(text) + "\"", call.Preview,
                    delegate(object range) { ((dynamic)doc).Comments.Add((dynamic)range, text); });
            }

            int liveIndex = _resolveLiveOm(call, liveIndexes, textFn, "comment");
            dynamic comment = ((dynamic)doc).Comments.Item(liveIndex);
            // The deletion check runs again on the resolved comment, so delete, apply and update
            // all refuse a revision-deleted target.
            WordRevisionMap.RejectIfDeleted(comment.Scope);
            if (call.Action == "delete")
            {
                if (call.Preview) return OfficeToolExecutionResult.Preview("would delete comment #" + liveIndex);
                _deleteObject(comment, comment.Scope);
                return OfficeToolExecutionResult.Ok("commentDeleted #" + liveIndex);
            }
            if (call.Action == "apply")
            {
                if (call.Preview) return OfficeToolExecutionResult.Preview("would apply comment #" + liveIndex);
                bool isResolved;
                // resolved is optional, so apply without it still reports commentApplied and
                // changes nothing; a failure while setting Done becomes an argument error that
                // carries the COM message.
                if (call.TryGetBool("resolved", out isResolved))
                {
                    try { comment.Done = isResolved; }
                    catch (Exception ex) { throw new OfficeToolArgumentException("Could not set comment resolved: " + ex.Message); }
                }
                return OfficeToolExecutionResult.Ok("commentApplied #" + liveIndex);
            }
            // Every action that reaches this point is update, which requires text and replaces the
            // comment's range text through _setRangeTextKeepMark.
            string newText = call.RequireString("text");
            if (call.Preview) return OfficeToolExecutionResult.Preview("would update comment #" + liveIndex);
            _setRangeTextKeepMark(comment.Range, newText);
            return OfficeToolExecutionResult.Ok("commentUpdated #" + liveIndex);
        }
    }
}
