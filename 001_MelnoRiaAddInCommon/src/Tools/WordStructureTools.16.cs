/*
 * Lists, reads, creates, rewrites, updates, locks and deletes Word fields, dispatching on the
 * call's action. The fields are collected once by _fieldsMatching, and every per-field branch
 * resolves a 1-based index into that list through WordTargets.ResolveByFind, matching each field
 * by its displayed result or by its code when the result is empty. Create and delete honour
 * preview mode before touching the document.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MelnoRia.AddIn.Common;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        static OfficeToolExecutionResult _field(OfficeToolCall call, dynamic doc, dynamic selection)
        {
            call.RequireAction("list", "get", "create", "update", "delete", "apply");
            call.ValidateProperties("code", "preserveResult", "locked", "position");
            var fields = (List<dynamic>)_fieldsMatching(doc);
            // Takes a 1-based index. Example: a field whose result is empty is labelled by its
            // code text instead.
            Func<int, string> labelAt = i =>
            {
                string p = _fieldResult(fields[i - 1]);
                return (string)(p.Length > 0 ? p : _fieldCode(fields[i - 1]));
            };
            if (call.Action == "list" || call.Action == "get")
            {
                if (fields.Count == 0) { return OfficeToolExecutionResult.Fail("No fields found."); }
                var r = new List<string> { "fields=" + fields.Count };
                if (call.Action == "get")
                {
                    int i = WordTargets.ResolveByFind(call.Target, fields.Count, labelAt, _label(call), "field");
                    r.Add(_fieldLine(fields, i));
                    return OfficeToolExecutionResult.Ok(String.Join("\n", r.ToArray()));
                }
                // The first line is always the total count, so at most MaxResults field lines
                // follow it.
                for (int i = 1; i <= fields.Count && i <= call.MaxResults; i++) { r.Add(_fieldLine(fields, i)); }
                return OfficeToolExecutionResult.Ok(String.Join("\n", r.ToArray()));
            }
            if (call.Action == "create")
            {
                // Trims whitespace, then only the outer braces. Example: "{ PAGE }" becomes " PAGE
                // ", keeping the inner spaces.
                string code = call.RequireString("code").Trim().Trim('{', '}');
                var ranges = (List<object>)_insertRanges(doc, selection, call);
                return _insertEach(call, ranges, "fieldCreated code=" + code, "field {" + code + "}", call.Preview, delegate(dynamic range)
                {
                    // In the Word object model, type -1 is an empty field, so the whole code
                    // string becomes the field text. The final argument keeps formatting. Update
                    // then computes the initial result.
                    dynamic field = range.Fields.Add(range, -1, code, true);
                    field.Update();
                });
            }
            if (call.Action == "update")
            {
                string newCode = call.GetString("code");
                // The code is rewritten only when a code is given and the target is a find. Any
                // other update just refreshes results.
                if (!String.IsNullOrWhiteSpace(newCode) && call.Target.Kind == "find")
                {
                    int i = WordTargets.ResolveByFind(call.Target, fields.Count, labelAt, _label(call), "field");
                    dynamic field = fields[i - 1];
                    string code = newCode.Trim().Trim('{', '}');
                    if (call.Preview) { return OfficeToolExecutionResult.Preview("would rewrite field #" + i + " code to {" + code + "}"); }
                    // Pads the code with single spaces, matching how Word lays out field code
                    // text.
                    field.Code.Text = " " + code + " ";
                    field.Update();
                    return OfficeToolExecutionResult.Ok("fieldCodeRewritten #" + i + " code=" + code);
                }
                if (call.Target.Kind == "selection" && selection != null)
                {
                    selection.Fields.Update();
                    return OfficeToolExecutionResult.Ok("fieldsUpdated target=selection");
                }
                doc.Fields.Update();
                return OfficeToolExecutionResult.Ok("fieldsUpdated target=whole");
            }
            // Reached only for the apply and delete paths, which both need one resolved field.
            int idx = WordTargets.ResolveByFind(call.Target, fields.Count, labelAt, _label(call), "field");
            dynamic one = fields[idx - 1];
            if (call.Action == "apply")
            {
                bool locked;
                // Locked changes only when the property is supplied. Otherwise the call reports
                // success without changing the field.
                if (call.TryGetBool("locked", out locked)) { one.Locked = locked; }
                return OfficeToolExecutionResult.Ok("fieldApplied #" + idx);
            }
            // True only when preserveResult is present and true. A missing property means a full
            // delete.
            bool preserve = call.TryGetBool("preserveResult", out preserve) && preserve;
            if (call.Preview) { return OfficeToolExecutionResult.Preview("would delete field #" + idx); }
            WordRevisionMap.RejectIfDeleted(one.Result);
            // Unlink replaces the field with its current result text. The other branch removes the
            // field together with its result.
            if (preserve) { one.Unlink(); } else { _deleteObject(one, one.Result); }
            return OfficeToolExecutionResult.Ok("fieldDeleted #" + idx + " preserveResult=" + preserve);
        }
    }
}
