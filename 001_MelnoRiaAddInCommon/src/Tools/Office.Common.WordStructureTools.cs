/*
 * Runs list commands against a Word document through dynamic COM objects. The list and get actions
 * only read, returning one line per list paragraph. The other actions resolve the target
 * paragraphs and record their text and list state first. Then they remove numbering, apply a
 * bullet or number list, or apply restart, text and level updates. In preview mode, delete, create
 * and apply return their report without changing the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        private static OfficeToolExecutionResult _list(OfficeToolCall call, dynamic doc, dynamic selection)
        {
            call.RequireAction("list", "get", "create", "update", "apply", "delete");
            call.ValidateProperties("listType", "level", "restart", "continue", "text");
            if (call.Action == "list" || call.Action == "get")
            {
                // This is the column header. The count line inserted at the end of the loop goes
                // above it.
                var lines = new List<string>{"find≈quote | container | style | list | text"};
                dynamic spans = WordTableSpans.Build(doc);
                int listed = 0;
                // Word collections are 1-based. The loop stops once MaxResults list paragraphs are
                // found, so with MaxResults 20 the count tops out at 20 even if more exist.
                for (int i = 1; i <= (int)doc.Paragraphs.Count && listed < call.MaxResults; i++)
                {
                    dynamic paragraph = doc.Paragraphs.Item(i);
                    // Paragraphs the revision map marks as deleted are skipped and not counted.
                    if (WordRevisionMap.IsDeleted(paragraph.Range))
                    {
                        continue;
                    }
                    // A ListType of 0 is Word's no-numbering value, so any other value marks a
                    // list paragraph.
                    if (Convert.ToInt32(paragraph.Range.ListFormat.ListType) != 0)
                    {
                        listed++;
                        lines.Add(WordTargets.ParagraphLine(doc, i, spans, PreviewChars));
                    }
                }
                lines.Insert(0, string.Format("listParagraphs={0}", listed));
                return OfficeToolExecutionResult.Ok(string.Join("\n", lines));
            }

            var target = call.RequireWriteTarget();
            var paragraphs = (List<object>)WordTargets.Resolve(doc, selection, target, _label(call), "p", "t", "selection", "whole");
            var before = new List<string>();
            var after = new List<string>();
            // Both lists are filled before any change is made, so the after list also holds the
            // list state from before the write.
            foreach (dynamic paragraph in paragraphs)
            {
                before.Add((string)WordTargets.ReadText(paragraph));
                after.Add((string)_listState(paragraph));
            }

            if (call.Action == "delete")
            {
                string report = "listRemoved target=" + target.Describe();
                if (call.Preview)
                {
                    // Preview passes a text description of the planned state instead of the
                    // paragraphs, so no paragraph is touched.
                    return OfficeToolExecutionResult.Preview(WriteEcho.Report(report, _listEffects(before, after, "no list"), true));
                }
                foreach (dynamic paragraph in paragraphs)
                {
                    paragraph.ListFormat.RemoveNumbers();
                }
                return OfficeToolExecutionResult.Ok(WriteEcho.Report(report, _listEffects(before, after, paragraphs), false));
            }

            if (call.Action == "create" || call.Action == "apply")
            {
                // The list type defaults to bullet. Any value other than number falls to the
                // bullet branch below.
                string listType = call.GetEnum("listType", "bullet", "bullet", "number");
                int level = call.GetInt("level", 1);
                string report = string.Format("listApplied type={0} level={1} target={2}", listType, level, target.Describe());
                if (call.Preview)
                {
                    return OfficeToolExecutionResult.Preview(WriteEcho.Report(report, _listEffects(before, after, string.Format("{0} level {1}", listType, level)), true));
                }
                foreach (dynamic paragraph in paragraphs)
                {
                    if (listType == "number")
                    {
                        paragraph.ListFormat.ApplyNumberDefault();
                    }
                    else
                    {
                        paragraph.ListFormat.ApplyBulletDefault();
                    }
                    // A level Word rejects is swallowed here, so the paragraph keeps the default
                    // list just applied and the call still succeeds.
                    try
                    {
                        paragraph.ListFormat.ListLevelNumber = level;
                    }
                    catch
                    {
                    }
                }
                return OfficeToolExecutionResult.Ok(WriteEcho.Report(report, _listEffects(before, after, paragraphs), false));
            }

            // Update steps run in a fixed order: restart, then text, then level. Restart only runs
            // when the flag is present and true.
            if (call.TryGetBool("restart", out bool restart) && restart)
            {
                foreach (dynamic paragraph in paragraphs)
                {
                    // ListValue is read-only; the list template applied again without continuing
                    // the previous list restarts the numbering here (wdListApplyToThisPointForward).
                    paragraph.ListFormat.ApplyListTemplate(paragraph.ListFormat.ListTemplate, false, 2);
                }
            }
            if (call.HasProperty("text"))
            {
                string text = call.RequireString("text");
                foreach (dynamic paragraph in paragraphs)
                {
                    // Every target paragraph receives the same text.
                    _setRangeTextKeepMark(paragraph, text);
                }
            }
            if (call.HasProperty("level"))
            {
                int level = call.RequireInt("level");
                foreach (dynamic paragraph in paragraphs)
                {
                    // Unlike create and apply, this level assignment is not wrapped, so a rejected
                    // level ends the call with an error.
                    paragraph.ListFormat.ListLevelNumber = level;
                }
            }
            return OfficeToolExecutionResult.Ok(WriteEcho.Report("listUpdated target=" + target.Describe(), _listEffects(before, after, paragraphs), false));
        }
    }
}
