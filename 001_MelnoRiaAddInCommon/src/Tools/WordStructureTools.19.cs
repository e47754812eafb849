/*
 * Runs the header/footer tool call against one Word section, picked by a 1-based "section"
 * property that defaults to 1. "apply" toggles first-page and odd/even layout flags. "list" and
 * "get" read header/footer text. "create", "update" and "delete" resolve a kind and then either
 * clear that range or write text into it, turning a {{PAGE}} placeholder into a page field. In
 * preview mode these last three return a description without changing the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        private static OfficeToolExecutionResult _headerFooter(OfficeToolCall call,dynamic doc,dynamic selection)
        {
            // "create" and "update" have no case of their own and are both handled by the default
            // branch.
            call.RequireAction("list","get","create","update","apply","delete");
            call.ValidateProperties("kind","text","differentFirstPage","differentOddEven","section");
            int section=call.GetInt("section",1);
            // This holds the Section object, not its page setup; "apply" reaches through its
            // PageSetup property.
            dynamic pageSetup=doc.Sections[section];

            switch(call.Action)
            {
                case "apply":
                {
                    bool differentFirst;
                    // Word's COM booleans use -1 for true and 0 for false; a flag that is not
                    // supplied is left as it is.
                    if(call.TryGetBool("differentFirstPage",out differentFirst))
                        pageSetup.PageSetup.DifferentFirstPageHeaderFooter=differentFirst?-1:0;
                    bool differentOddEven;
                    if(call.TryGetBool("differentOddEven",out differentOddEven))
                        doc.PageSetup.OddAndEvenPagesHeaderFooter=differentOddEven?-1:0;
                    return OfficeToolExecutionResult.Ok("headerFooterOptions section="+section);
                }
                case "list":
                case "get":
                {
                    string kind=call.GetString("kind");
                    // Only "list" with no kind enumerates; "get" with no kind still goes on to
                    // resolve the empty kind.
                    if(string.IsNullOrWhiteSpace(kind) && call.Action=="list")
                    {
                        var result=new List<string> { "section="+section };
                        // The result is a "section=" line followed by one shortened line of text
                        // for each kind in All.
                        foreach(string available in WordHeaderFooterKind.All)
                        {
                            WordHeaderFooterKind.Resolved reference=WordHeaderFooterKind.Resolve(available);
                            result.Add(string.Format("kind={0}: {1}",
                                reference.Kind,
                                _shorten(WordTargets.ReadText(_headerFooterRange(pageSetup,reference)))));
                        }
                        return OfficeToolExecutionResult.Ok(string.Join("\n",result));
                    }
                    WordHeaderFooterKind.Resolved single=WordHeaderFooterKind.Resolve(kind);
                    return OfficeToolExecutionResult.Ok(string.Format(
                        "section={0} kind={1}: {2}",
                        section,
                        single.Kind,
                        _shorten(WordTargets.ReadText(_headerFooterRange(pageSetup,single)))));
                }
                default:
                {
                    WordHeaderFooterKind.Resolved reference=WordHeaderFooterKind.Resolve(call.RequireString("kind"));
                    dynamic target=_headerFooterRange(pageSetup,reference);
                    if(call.Action=="delete")
                    {
                        // Delete needs no text, and preview returns before the range is touched.
                        if(call.Preview) return OfficeToolExecutionResult.Preview("would clear kind="+reference.Kind);
                        target.Delete();
                        return OfficeToolExecutionResult.Ok(string.Format("headerFooterCleared section={0} kind={1}",section,reference.Kind));
                    }
                    // Text is required before the preview check, so a preview without text still
                    // fails here.
                    string text=call.RequireString("text");
                    if(call.Preview) return OfficeToolExecutionResult.Preview("would set kind="+reference.Kind);
                    _setRangeTextKeepMark(target,text);
                    // The placeholder is matched without regard to case, so "{{page}}" also
                    // triggers the field insertion; only the placeholder gives way to the field.
                    int placeholder=text.IndexOf("{{PAGE}}",StringComparison.OrdinalIgnoreCase);
                    if(placeholder>=0)
                    {
                        // 8 is the length of "{{PAGE}}": with the range starting at 100 and text
                        // "Page {{PAGE}}", index 5 narrows it to 105–113. Only the first
                        // occurrence is replaced.
                        target.SetRange((int)target.Start+placeholder,(int)target.Start+placeholder+8);
                        target.Text="";
                        // 33 is wdFieldPage; Update makes the field show the current page number
                        // at once.
                        dynamic page=target.Fields.Add(target,33,Type.Missing,true);
                        page.Update();
                    }
                    return OfficeToolExecutionResult.Ok(string.Format("headerFooterUpdated section={0} kind={1}",section,reference.Kind));
                }
            }
        }
    }
}
