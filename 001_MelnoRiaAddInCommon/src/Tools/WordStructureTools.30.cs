/*
 * Handles a Word track-changes tool call. The list and get actions report the revision count, the
 * tracking flag and one line per revision, while the apply action accepts or rejects revisions.
 * The target kind sets the scope of apply: the whole document, one revision found by search, or
 * all revisions inside the resolved ranges. Preview describes the change without touching the
 * document.
 */
using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        private static OfficeToolExecutionResult _revision(OfficeToolCall call, dynamic doc, dynamic selection)
        {
            call.RequireAction("list", "get", "apply");
            call.ValidateProperties("decision");
            // Word's Revisions collection is indexed from 1, so the loop and the resolved index
            // use the range 1..count.
            int count = (int)doc.Revisions.Count;
            Func<int, string> label = i => _revisionState(doc, i);
            string action = call.Action;
            if (action == "list" || action == "get")
            {
                List<string> lines = new List<string>();
                lines.Add("revisions=" + count + " trackRevisions=" + (bool)doc.TrackRevisions);
                if (count == 0)
                {
                    lines.Add("No track changes in this document. Next call: word_document action=compare fileId=<the other docx>.");
                }
                // Output is capped by MaxResults as well as count; with 5 revisions and MaxResults
                // 3, only revisions 1 to 3 are listed.
                for (int i = 1; i <= count && i <= call.MaxResults; i++)
                {
                    lines.Add(WordTargets.FindLine(label(i), label(i)));
                }
                return OfficeToolExecutionResult.Ok(string.Join("\n", lines));
            }
            // Decision defaults to accept when the property is absent, and only accept or reject
            // are allowed.
            string decision = call.GetEnum("decision", "accept", "accept", "reject");
            if (call.Preview)
            {
                return OfficeToolExecutionResult.Preview("would " + decision + " revisions at " + call.Target.Describe());
            }
            if (call.Target.Kind == "whole")
            {
                if (decision == "accept")
                {
                    doc.Revisions.AcceptAll();
                }
                else
                {
                    doc.Revisions.RejectAll();
                }
                // The message is built by concatenation, so reject yields "revisionsrejectedAll".
                return OfficeToolExecutionResult.Ok("revisions" + decision + "edAll");
            }
            if (call.Target.Kind == "find")
            {
                // The search matches against the same per-revision labels that list prints, and
                // returns a Revisions index.
                int index = WordTargets.ResolveByFind(call.Target, count, label, _label(call), "revision");
                dynamic revision = doc.Revisions[index];
                if (decision == "accept")
                {
                    revision.Accept();
                }
                else
                {
                    revision.Reject();
                }
                return OfficeToolExecutionResult.Ok("revision" + decision + "ed #" + index);
            }
            // Any target kind other than whole or find must be a valid write target.
            OfficeToolTarget writeTarget = call.RequireWriteTarget();
            List<dynamic> ranges = WordTargets.Resolve(doc, selection, writeTarget, _label(call), "p", "t", "selection", "whole");
            foreach (dynamic range in ranges)
            {
                if (decision == "accept")
                {
                    range.Revisions.AcceptAll();
                }
                else
                {
                    range.Revisions.RejectAll();
                }
            }
            return OfficeToolExecutionResult.Ok("revisions" + decision + "ed ranges=" + ranges.Count);
        }

        /// <summary>
        /// The label names the tool and action so that resolution errors can say which call failed.
        /// </summary>
        private static string _label(OfficeToolCall call)
        {
            return call.ToolName + " action=" + call.Action;
        }
    }
}
