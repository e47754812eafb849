/*
 * Runs a cross-reference tool call against a Word document. "list" returns targets of the chosen
 * kind, and "get" reports each REF or PAGEREF field's code and current result. "update" refreshes
 * the document's fields, and "delete" removes one such field found by a find-style target. The
 * remaining allowed action, create, maps the kind and referenceKind strings to numeric codes,
 * picks the target by name or by index, and inserts one cross-reference into each range derived
 * from the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        private static OfficeToolExecutionResult _crossReference(OfficeToolCall call, dynamic doc, dynamic selection)
        {
            call.RequireAction("list", "get", "create", "update", "delete");
            call.ValidateProperties("kind", "referenceKind", "name", "index", "position");
            // Read before any branch, so "list" uses it and every action rejects an invalid kind.
            string kind = call.GetEnum("kind", "heading", "heading", "bookmark", "caption", "footnote", "endnote", "numberedItem");
            if (call.Action == "list")
            {
                return OfficeToolExecutionResult.Ok(_listCrossRefTargets(doc, kind, call.MaxResults));
            }
            if (call.Action == "get")
            {
                List<dynamic> references = _fieldsMatching(doc, "REF", "PAGEREF");
                if (references.Count == 0)
                {
                    return OfficeToolExecutionResult.Fail("No cross-reference fields found.");
                }
                // Positions are 1-based, so i maps to references[i - 1].
                Func<int, string> result = (i) => (string)_fieldResult(references[i - 1]);
                List<string> lines = new List<string> { string.Format("crossReferences={0}", references.Count) };
                // Stops at the smaller of field count and MaxResults, while the header keeps the
                // full total: with 12 fields and MaxResults 5 it reports crossReferences=12
                // followed by five lines.
                for (int i = 1; i <= references.Count && i <= call.MaxResults; i++)
                {
                    lines.Add(WordTargets.FindLine(result(i), string.Format("{0} => {1}", (string)_shorten(_fieldCode(references[i - 1])), _shorten(result(i)))));
                }
                return OfficeToolExecutionResult.Ok(string.Join("\n", lines));
            }
            if (call.Action == "update")
            {
                // Updates every field in doc.Fields, not only REF and PAGEREF, and ignores
                // Preview.
                doc.Fields.Update();
                return OfficeToolExecutionResult.Ok("crossReferenceFieldsUpdated");
            }
            if (call.Action == "delete")
            {
                List<dynamic> references = _fieldsMatching(doc, "REF", "PAGEREF");
                Func<int, string> result = (i) => (string)_fieldResult(references[i - 1]);
                // Returns a 1-based position, which is why the delete below indexes position - 1.
                int position = WordTargets.ResolveByFind(call.Target, references.Count, result, _label(call), "cross-reference");
                if (call.Preview)
                {
                    return OfficeToolExecutionResult.Preview(string.Format("would delete cross-reference #{0}", position));
                }
                references[position - 1].Delete();
                return OfficeToolExecutionResult.Ok(string.Format("crossReferenceDeleted #{0}", position));
            }
            string referenceKind = call.GetEnum("referenceKind", "text", "text", "pageNumber", "number", "labelAndNumber");
            // Caption and any unmatched kind share heading's value.
            int referenceType = kind switch
            {
                "numberedItem" => 0,
                "heading" => 1,
                "bookmark" => 2,
                "footnote" => 3,
                "endnote" => 4,
                "caption" => 1,
                _ => 1,
            };
            // "text" falls to the default -1.
            int referenceKindValue = referenceKind switch
            {
                "pageNumber" => 7,
                "number" => -2,
                "labelAndNumber" => 3,
                _ => -1,
            };
            object referenceItem;
            string name = call.GetString("name");
            // A non-blank name wins over index when both are given, and a whitespace-only name
            // counts as absent.
            if (!string.IsNullOrWhiteSpace(name))
            {
                referenceItem = name;
            }
            else if (call.HasProperty("index"))
            {
                referenceItem = call.RequireInt("index");
            }
            else
            {
                throw new OfficeToolArgumentException("name (bookmark/heading text) or index is required for crossReference create.");
            }
            List<dynamic> inserted = _insertRanges(doc, selection, call);
            // The trailing arguments insert each reference as a hyperlink, without relative
            // position or separated numbers, with a space as separator.
            return _insertEach(call, inserted, "crossReferenceCreated kind=" + kind,
                string.Format("cross-reference to {0}", referenceItem),
                call.Preview, (dynamic range) => range.InsertCrossReference(referenceType, referenceKindValue, referenceItem, true, false, false, " "));
        }
    }
}
