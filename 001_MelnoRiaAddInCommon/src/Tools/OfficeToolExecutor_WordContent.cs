using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// Word CONTENT moves — export a range out as a whole .docx, or bring a .docx in at a target.
    ///
    /// Export uses Office's own Range.ExportFragment — a whole package in a language we do not write.
    /// </summary>
    public static partial class OfficeToolExecutor
    {
        static OfficeToolExecutionResult _wordContentExport(OfficeToolCall call, dynamic doc, dynamic selection)
        {
            // One file is one range: anything but exactly one match is an error.
            if (call.Preview) throw new OfficeToolArgumentException(
                "preview has no meaning for an export — it reads a range and changes no document.");
            // An absent format counts as docx, and case and surrounding spaces are ignored, so "
            // DOCX " passes.
            if ((call.GetString("format") ?? "docx").Trim().ToLowerInvariant() != "docx")
                throw new OfficeToolArgumentException("word_content export format must be docx.");
            OfficeToolTarget t = call.RequireTarget("whole");
            // The whole document is taken directly as Content and is not looked up through
            // _contentRanges.
            List<dynamic> rs = t.Kind == "whole" ? new List<object> { doc.Content }
                                                 : _contentRanges(doc, selection, call, t);
            if (rs.Count != 1) throw new OfficeToolArgumentException(
                "export needs one range. Address it with find= and occurrence=, or ref=whole.");
            WordRevisionMap.RejectIfDeleted(rs[0]);   // inside deleted text is already gone
            string path = Path.Combine(OfficeFileExport.NewFolder(), "fragment.docx");
            rs[0].ExportFragment(path, 12);   // wdFormatXMLDocument: a .docx package
            // The call can return without writing a file; checking here keeps a missing file from
            // being returned as an artifact.
            if (!File.Exists(path)) throw new OfficeToolArgumentException("Word wrote no fragment for this range.");
            return OfficeFileExport.OkWithArtifact(path, string.Format(
                "exported=1 format=docx name={0} bytes={1}", Path.GetFileName(path), new FileInfo(path).Length));
        }

        /// <summary>
        /// Insert another .docx's content at the target with Range.InsertFile. Position start/end
        /// address the whole document; the other positions address the call's target. Replace
        /// writes over the range; start and before insert at its start, end and after at its end.
        /// </summary>
        static OfficeToolExecutionResult _wordContentInsertFile(OfficeToolCall call, dynamic doc, dynamic selection)
        {
            string path = OfficeFileExport.ResolveInbound(call);
            string position = call.GetEnum("position", "replace", "before", "after", "replace", "start", "end");
            List<dynamic> rs;
            OfficeToolTarget t;
            // Start and end ignore any target on the call and work on the whole document's
            // Content.
            if (position == "start" || position == "end")
            {
                t = OfficeToolTarget.ParseRef("whole");
                rs = new List<object> { doc.Content };
            }
            else
            {
                t = call.RequireTarget("");
                rs = _contentRanges(doc, selection, call, t);
            }
            // Preview returns before any deleted-text check or insert, so the document is left
            // untouched.
            if (call.Preview) return OfficeToolExecutionResult.Preview(
                "would insert file " + Path.GetFileName(path) + " at " + t.Describe() + " position=" + position);
            // Each range is checked just before its own insert, so a rejection partway through
            // leaves the earlier inserts in the document.
            foreach (dynamic r in rs)
            {
                WordRevisionMap.RejectIfDeleted(r);
                if (position != "replace") r.Collapse(position == "start" || position == "before" ? 1 : 0);
                r.InsertFile(path);
            }
            return OfficeToolExecutionResult.Ok(
                "fileInserted name=" + Path.GetFileName(path) + " target=" + t.Describe());
        }
    }
}
