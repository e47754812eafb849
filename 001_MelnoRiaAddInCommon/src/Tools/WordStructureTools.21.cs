/*
 * Lists, inspects, inserts and edits document sections through a dynamically bound Word document.
 * The action string picks the branch. List and get report the section count plus the _sectionState
 * text for all sections or for one section. Create inserts a break at each range that
 * _insertRanges returns, using _insertEach. Every other accepted action rewrites the page setup of
 * one section chosen by a 1-based index, which WordTargets.RequireIndex checks against
 * Sections.Count.
 */
using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        private static OfficeToolExecutionResult _section(OfficeToolCall call, dynamic doc, object selection)
        {
            // Both checks run before the document is read, so an unknown action or property name
            // fails without touching it.
            call.RequireAction("list", "get", "create", "update", "apply", "delete");
            call.ValidateProperties("index", "breakType", "orientation", "pageWidth", "pageHeight", "marginTop", "marginBottom", "marginLeft", "marginRight", "columns", "position");
            int count = (int)doc.Sections.Count;
            if (call.Action == "list" || call.Action == "get")
            {
                var lines = new List<string> { "sections=" + count };
                // Get still puts the total first, so with three sections, index 2 yields
                // "sections=3" followed by one "index=2: ..." line.
                if (call.Action == "get")
                {
                    int oneGet = WordTargets.RequireIndex(call, count, _label(call), "section");
                    lines.Add(string.Format("index={0}: {1}", oneGet, _sectionState(doc, oneGet)));
                    return OfficeToolExecutionResult.Ok(string.Join("\n", lines));
                }
                for (int index = 1; index <= count; index++)
                    lines.Add(string.Format("index={0}: {1}", index, _sectionState(doc, index)));
                return OfficeToolExecutionResult.Ok(string.Join("\n", lines));
            }

            if (call.Action == "create")
            {
                // BreakType defaults to "page" when it is absent.
                string breakType = call.GetEnum("breakType", "page", "page", "nextPage", "continuous", "even", "odd");
                int breakValue;
                // Each name maps to the numeric code passed to InsertBreak, and "page" falls
                // through to the default.
                switch (breakType)
                {
                    case "nextPage":
                        breakValue = 2;
                        break;
                    case "continuous":
                        breakValue = 3;
                        break;
                    case "even":
                        breakValue = 4;
                        break;
                    case "odd":
                        breakValue = 5;
                        break;
                    default:
                        breakValue = 7;
                        break;
                }

                List<dynamic> ranges = (List<dynamic>)_insertRanges(doc, selection, call);
                // The preview flag is passed along, so _insertEach decides whether the delegate
                // calling InsertBreak runs.
                return _insertEach(call, ranges, "breakInserted type=" + breakType, breakType + " break", call.Preview, delegate(dynamic range)
                {
                    range.InsertBreak(breakValue);
                });
            }

            // Index validation comes before the delete check, so a delete with a bad index reports
            // the index error instead.
            int targetSection = WordTargets.RequireIndex(call, count, _label(call), "section");
            dynamic section = doc.Sections[targetSection];

            dynamic pageSetup = section.PageSetup;
            if (call.Action == "delete")
            {
                throw new OfficeToolArgumentException("Deleting a section break is unsafe via automation here. Remove the break manually or replace content; use create with continuous only when adding.");
            }

            // A preview returns before any page setup property is written.
            if (call.Preview)
            {
                return OfficeToolExecutionResult.Preview(string.Format("would update section s{0}", targetSection));
            }
            string orientation = call.GetString("orientation");
            // Each setting is applied only when it is supplied. "landscape" in any letter case
            // sets 1, and any other non-blank value sets 0.
            if (!string.IsNullOrWhiteSpace(orientation))
                pageSetup.Orientation = orientation.Equals("landscape", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            double topMargin;
            if (call.TryGetDouble("marginTop", out topMargin))
                pageSetup.TopMargin = topMargin;
            double bottomMargin;
            if (call.TryGetDouble("marginBottom", out bottomMargin))
                pageSetup.BottomMargin = bottomMargin;
            double leftMargin;
            if (call.TryGetDouble("marginLeft", out leftMargin))
                pageSetup.LeftMargin = leftMargin;
            double rightMargin;
            if (call.TryGetDouble("marginRight", out rightMargin))
                pageSetup.RightMargin = rightMargin;
            double pageWidth;
            if (call.TryGetDouble("pageWidth", out pageWidth))
                pageSetup.PageWidth = pageWidth;
            double pageHeight;
            if (call.TryGetDouble("pageHeight", out pageHeight))
                pageSetup.PageHeight = pageHeight;
            double columns;
            // The value is read as a double and truncated by the cast, so 2.9 sets 2 columns.
            if (call.TryGetDouble("columns", out columns))
                pageSetup.TextColumns.SetCount((int)columns);
            // The result names only the index, not which properties changed.
            return OfficeToolExecutionResult.Ok(string.Format("sectionUpdated index={0}", targetSection));
        }
    }
}
