/*
 * Runs worksheet actions on an Excel workbook through late-bound COM objects: list, create,
 * rename, copy, move, update and export. Export is handed off at once, and list only reads. Every
 * other action needs name=. Each changing branch checks its arguments and returns a preview text
 * when call.Preview is set, before it changes the workbook. Update applies its settings in a fixed
 * order: visibility, freeze panes, gridlines, protection, then the worksheet={…} property bag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _excelWorksheet(OfficeToolCall call, dynamic app, dynamic wb)
        {
            call.RequireAction("list", "create", "rename", "copy", "move", "update", "export");
            call.ValidateProperties("name", "newName", "before", "after", "position",
                "visible", "freezePanes", "showGridlines", "address", "protect", "password",
                "format", "fileId", "worksheet");
            // Export is checked before name= is read, so its requirements are left to
            // _excelWorksheetExport.
            if (call.Action == "export")
                return _excelWorksheetExport(call, app, wb);

            if (call.Action == "list")
            {
                var lines = new List<string>();
                int n = (int)wb.Worksheets.Count;
                // Excel collections are 1-based. The loop stops at MaxResults, but the header
                // still reports the full count: with 12 sheets and MaxResults 5, the result is
                // "sheets=12" followed by five lines.
                for (int i = 1; i <= n && lines.Count < call.MaxResults; i++)
                {
                    dynamic ws = wb.Worksheets.Item(i);
                    string vis = "true";
                    try
                    {
                        // Excel uses -1 for visible and 0 for hidden, and any other value is
                        // reported as veryHidden. If the read fails, the catch leaves the default
                        // "true".
                        int v = (int)ws.Visible;
                        vis = v == -1 ? "true" : v == 0 ? "false" : "veryHidden";
                    }
                    catch { }
                    lines.Add(string.Format("sheet={0} visible={1}", Convert.ToString(ws.Name), vis));
                }
                return OfficeToolExecutionResult.Ok(string.Format("sheets={0}\n", n) + string.Join("\n", lines));
            }

            // For create this is the name the new sheet will get. For every later action it must
            // be the name of an existing sheet.
            string name = call.RequireString("name");
            if (call.Action == "create")
            {
                string before = call.GetString("before");
                string after = call.GetString("after");
                string pos = PlacementContract.NormalizePosition(call.GetString("position"));
                // create handles only start and end itself. Any other normalised position goes
                // through RequirePosition, and if it passes it falls through to the end branch
                // below.
                if (pos != null && pos != "start" && pos != "end")
                    PlacementContract.RequirePosition(pos, "sequence", false, null);
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview("would create worksheet name=" + name
                        + " place=" + _excelSheetPlaceLabel(before, after, pos));

                dynamic newWs;
                // Precedence is before=, then after=, then position=start. Anything else,
                // including no placement at all, appends after the last sheet.
                if (!string.IsNullOrWhiteSpace(before))
                    newWs = wb.Worksheets.Add(Before: _excelRequireSheet(wb, before));
                else if (!string.IsNullOrWhiteSpace(after))
                    newWs = wb.Worksheets.Add(After: _excelRequireSheet(wb, after));
                else if (pos == "start")
                    newWs = wb.Worksheets.Add(Before: wb.Worksheets.Item(1));
                else
                    newWs = wb.Worksheets.Add(After: wb.Worksheets.Item((int)wb.Worksheets.Count));
                // The sheet already exists when the name is set, so a rejected name deletes it
                // again.
                try { newWs.Name = name; }
                catch { newWs.Delete(); throw; }
                // Here the label shows "end" in place of a null position, because that is where
                // the sheet went. The preview passes pos unchanged.
                return OfficeToolExecutionResult.Ok("worksheetCreated=" + name + " place=" + _excelSheetPlaceLabel(before, after, pos ?? "end"));
            }

            // The sheet is resolved before any preview, so rename, copy, move and update on a
            // missing sheet fail even in preview mode.
            dynamic ws2 = _excelRequireSheet(wb, name);
            if (call.Action == "rename")
            {
                string nn = call.RequireString("newName");
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview("would rename " + name + " -> " + nn);
                ws2.Name = nn;
                return OfficeToolExecutionResult.Ok("worksheetRenamed=" + nn);
            }
            if (call.Action == "copy")
            {
                string nn = call.RequireString("newName");
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview("would copy " + name + " -> " + nn);
                // After: ws2 puts the copy directly to the right of the source. The new name is
                // applied to the copy, and the source keeps its own name.
                ws2.Copy(After: ws2);
                dynamic copy = app.ActiveSheet; // Excel selects the copy
                copy.Name = nn;
                return OfficeToolExecutionResult.Ok("worksheetCopied=" + nn);
            }
            if (call.Action == "move")
            {
                string before = call.GetString("before");
                string after = call.GetString("after");
                string pos = PlacementContract.NormalizePosition(call.GetString("position"));
                bool relative = !string.IsNullOrWhiteSpace(before) || !string.IsNullOrWhiteSpace(after);
                // Unlike create, move has no default placement. It needs a neighbour sheet or an
                // explicit start or end.
                if (!relative && pos != "start" && pos != "end")
                    throw OfficeToolArgumentException.ForRule("PLACE_REQUIRED", "move requires before=/after= neighbor sheet, or position=start|end.");
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview("would move " + name + " place=" + _excelSheetPlaceLabel(before, after, pos));
                if (!string.IsNullOrWhiteSpace(before))
                    ws2.Move(Before: _excelRequireSheet(wb, before));
                else if (!string.IsNullOrWhiteSpace(after))
                    ws2.Move(After: _excelRequireSheet(wb, after));
                else if (pos == "start")
                    ws2.Move(Before: wb.Worksheets.Item(1));
                else
                    ws2.Move(After: wb.Worksheets.Item((int)wb.Worksheets.Count));
                return OfficeToolExecutionResult.Ok("worksheetMoved=" + name + " place=" + _excelSheetPlaceLabel(before, after, pos));
            }

            string visibleS = call.GetString("visible");
            bool hasFreeze = call.TryGetBool("freezePanes", out bool freeze);
            bool hasGrid = call.TryGetBool("showGridlines", out bool grid);
            bool hasProtect = call.TryGetBool("protect", out bool protect);
            var bag = OfficePropertyBag.Read(call, "worksheet", "worksheet");
            // Update must change at least one thing. An empty update is rejected before any
            // preview or change.
            if (string.IsNullOrWhiteSpace(visibleS) && !hasFreeze && !hasGrid && !hasProtect && bag.Count == 0)
                throw new OfficeToolArgumentException("action=update needs visible=, freezePanes=, showGridlines=, protect= or worksheet={…}.");
            // The description is built before the preview check, so the preview and the result
            // list the same settings. Bag lines come from PreviewLines in preview mode and from
            // _applyObjectBag when applied.
            var desc2 = new List<string>();
            if (!string.IsNullOrWhiteSpace(visibleS)) desc2.Add("visible=" + visibleS);
            if (hasFreeze) desc2.Add(string.Format("freezePanes={0}", freeze));
            if (hasGrid) desc2.Add(string.Format("showGridlines={0}", grid));
            if (hasProtect) desc2.Add(string.Format("protect={0}", protect));
            if (call.Preview)
            {
                desc2.AddRange(OfficePropertyBag.PreviewLines(bag, "worksheet"));
                return OfficeToolExecutionResult.Preview("would update worksheet " + name + ": " + string.Join(", ", desc2));
            }

            if (!string.IsNullOrWhiteSpace(visibleS))
            {
                int visible;
                // The match ignores case and surrounding spaces. "Hidden" gives 0 and "VeryHidden"
                // gives 2. Any other text is rejected, after the preview step has already passed.
                switch (visibleS.Trim().ToLowerInvariant())
                {
                    case "true":
                    case "visible": visible = -1; break;
                    case "false":
                    case "hidden": visible = 0; break;
                    case "veryhidden": visible = 2; break;
                    default: throw new OfficeToolArgumentException("visible must be true, false, or veryHidden.");
                }
                ws2.Visible = visible;
            }
            if (hasFreeze)
            {
                // FreezePanes belongs to the active window, so the sheet is activated first.
                // Clearing the freeze first means freezePanes=false only unfreezes, and true
                // replaces any earlier split.
                ws2.Activate();
                app.ActiveWindow.FreezePanes = false;
                if (freeze)
                {
                    string address = call.GetString("address");
                    if (string.IsNullOrWhiteSpace(address))
                        throw new OfficeToolArgumentException("freezePanes=true requires address= at the cell under the header (e.g. Sheet!A2). Freezing the active cell is rejected.");
                    // Excel freezes the rows above and the columns left of the active cell.
                    // Activating A2 freezes row 1, and B3 freezes row 1 and column A.
                    dynamic top = _excelResolveRange(wb, app, address);
                    top.Activate();
                    app.ActiveWindow.FreezePanes = true;
                }
            }
            if (hasGrid)
            {
                // Gridline display is also a window setting, so the target sheet has to be the
                // active one.
                ws2.Activate();
                app.ActiveWindow.DisplayGridlines = grid;
            }
            if (hasProtect)
            {
                // The password is optional. When it is blank, Protect and Unprotect are called
                // without one.
                string pw = call.GetString("password");
                if (protect)
                {
                    if (!string.IsNullOrWhiteSpace(pw)) ws2.Protect(Password: pw);
                    else ws2.Protect();
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(pw)) ws2.Unprotect(Password: pw);
                    else ws2.Unprotect();
                }
            }
            // The property bag is applied last, after the built-in settings. Its description lines
            // are added to the result text.
            desc2.AddRange(_applyObjectBag(ws2, call, "worksheet", false));
            return OfficeToolExecutionResult.Ok("worksheetUpdated=" + name + " " + string.Join(" ", desc2));
        }
    }
}
