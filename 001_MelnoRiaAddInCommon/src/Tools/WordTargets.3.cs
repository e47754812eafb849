/*
 * Turns a parsed tool target into a list of Word COM ranges from a document. The target's kind is
 * checked against the tool's allowed kinds before the switch picks a way to resolve it. Every kind
 * here returns a single range, except find, whose list comes from the anchor resolver.
 */
using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools;

internal static partial class WordTargets
{
    /// <summary>Resolve to one or more COM Range objects from a Document.</summary>
    public static List<dynamic> Resolve(
        dynamic doc, dynamic? selection, OfficeToolTarget target,
        string toolLabel, params string[] allowedKinds)
    {
        _requireKind(target, toolLabel, allowedKinds);

        switch (target.Kind)
        {
            case "whole":
                {
                    var list = new List<dynamic>();
                    list.Add(doc.Content);
                    return list;
                }

            case "selection":
                {
                    // The selection is null when no pane selection exists, so the error points the
                    // caller to the find kind instead.
                    if (selection == null)
                        throw new OfficeToolArgumentException("No Word selection available for this pane. Use find=\"…quote…\" from word_content action=search instead.");
                    var list = new List<dynamic>();
                    list.Add(selection.Range);
                    return list;
                }

            case "find":
                {
                    // allowedKinds is passed on so the anchor resolver can apply the same kind
                    // rules.
                    return _resolveAnchor(doc, target, toolLabel, allowedKinds);
                }

            case "t":
                {
                    dynamic table = RequireTable(doc, target);
                    var list = new List<dynamic>();
                    // A cell target gives only that cell's range. Otherwise the whole table's
                    // range is used.
                    list.Add(target.IsCell
                        ? RequireCell(table, target).Range
                        : table.Range);
                    return list;
                }

            // Any kind not matched above is treated as a paragraph reference.
            default: // p / span
                {
                    dynamic start = RequireParagraph(doc, target);
                    if (!target.IsSpan)
                    {
                        var list = new List<dynamic>();
                        list.Add(start.Range);
                        return list;
                    }
                    dynamic end = RequireParagraph(doc, target.SpanEnd);
                    var list2 = new List<dynamic>();
                    // A span becomes one continuous range, from the start of the first paragraph
                    // to the end of the last.
                    list2.Add(doc.Range(start.Range.Start, end.Range.End));
                    return list2;
                }
        }
    }
}
