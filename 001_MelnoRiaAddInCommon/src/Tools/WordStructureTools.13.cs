/*
 * Handles Word caption actions through one dispatcher. "apply" refreshes the document's fields,
 * and "create" inserts captions at ranges gathered from the call; both return before any SEQ
 * fields are collected. The other actions work on the list of SEQ fields. They resolve a 1-based
 * index from the call target and use each field's result text for listing, reading, deleting or
 * rewriting. Delete and update return a preview message before making any change when the call is
 * a preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// Captions use Word field codes so numbering updates automatically.
    /// </summary>
    internal static partial class WordStructureTools
    {
        /// <summary>
        /// Passed as the position argument of Range.InsertCaption; only "above" maps to 0, and any
        /// other side maps to 1.
        /// </summary>
        private const int CaptionPositionAbove = 0;
        private const int CaptionPositionBelow = 1;

        private static OfficeToolExecutionResult _caption(OfficeToolCall call, dynamic doc, dynamic selection)
        {
            call.RequireAction("list", "get", "create", "update", "delete", "apply");
            call.ValidateProperties("label", "text", "side", "position");
            if (call.Action == "apply")
            {
                // Updates every field in the document's Fields collection, not only caption SEQ
                // fields.
                doc.Fields.Update();
                return OfficeToolExecutionResult.Ok("captionFieldsUpdated");
            }

            if (call.Action == "create")
            {
                var label = call.GetString("label") ?? "Abbildung";
                var text = call.GetString("text") ?? "";
                var side = call.GetEnum("side", "below", "below", "above");
                var pos = side == "above" ? CaptionPositionAbove : CaptionPositionBelow;

                List<dynamic> ranges = _insertRanges(doc, selection, call);
                return _insertEach(call, ranges, "captionCreated label=" + label, "caption " + label + " (side=" + side + ")",
                                   call.Preview, (dynamic range) =>
                {
                    // Blank or whitespace text passes Type.Missing, so the caption gets only label
                    // and number; the third argument stays missing.
                    range.InsertCaption(label, string.IsNullOrWhiteSpace(text) ? Type.Missing : text, Type.Missing, pos);
                });
            }

            List<dynamic> captions = _fieldsMatching(doc, "SEQ");
            // Checked before any target is resolved, so list, get, delete and update all fail when
            // the document has no SEQ fields.
            if (captions.Count == 0) return OfficeToolExecutionResult.Fail("No caption SEQ fields found.");
            // Takes a 1-based index, so index 1 reads captions[0].
            Func<int, string> fldText = i => (string)_fieldResult(captions[i - 1]);

            if (call.Action == "list")
            {
                var listLines = new List<string> { string.Format("captions={0}", captions.Count) };
                // Stops at the smaller of caption count and MaxResults; with 12 captions and
                // MaxResults 5, five lines follow the "captions=12" header.
                for (int i = 1; i <= captions.Count && i <= call.MaxResults; i++)
                    listLines.Add(WordTargets.FindLine(fldText(i), string.Format("{0} => {1}",
                        (object)_shorten(_fieldCode(captions[i - 1])), _shorten(fldText(i)))));
                return OfficeToolExecutionResult.Ok(string.Join("\n", listLines));
            }

            var ci = WordTargets.ResolveByFind(call.Target, captions.Count, fldText, _label(call), "caption");
            dynamic fld = captions[ci - 1];

            if (call.Action == "get")
                return OfficeToolExecutionResult.Ok(WordTargets.FindLine(fldText(ci), string.Format("{0} => {1}",
                    (object)_shorten(_fieldCode(fld)), _shorten(fldText(ci)))));

            if (call.Action == "delete")
            {
                if (call.Preview) return OfficeToolExecutionResult.Preview(string.Format("would delete caption #{0}", ci));
                // Deletes the whole first paragraph of the field's result, which is the full
                // caption line, not just the number.
                dynamic capRange = fld.Result.Paragraphs.Item(1).Range;
                WordRevisionMap.RejectIfDeleted(capRange);
                _deleteObject(capRange, capRange);
                return OfficeToolExecutionResult.Ok(string.Format("captionDeleted #{0}", ci));
            }

            var captionText = call.RequireString("text");
            if (call.Preview) return OfficeToolExecutionResult.Preview(string.Format("would update caption #{0}", ci));
            dynamic para = fld.Result.Paragraphs.Item(1);
            // The new text is the field's current result, a space, then the supplied text; for
            // example, "3" and "Ergebnis" give "3 Ergebnis".
            _setRangeTextKeepMark(para.Range, fldText(ci) + " " + captionText);
            return OfficeToolExecutionResult.Ok(string.Format("captionUpdated #{0}", ci));
        }
    }
}
