/*
 * Runs an Excel pivot tool call with one of three actions: list, create or refresh. The action and
 * the allowed property names are checked first. Listing walks every worksheet and reports each
 * pivot's sheet, name and source, stopping at MaxResults. Refresh and create return a preview
 * message before they change the workbook. Create builds a pivot cache from the source range,
 * places the table at the destination, then assigns the optional fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// 在宿主 Office 主线程中执行已授权工具。
    /// 所有 COM 调用、UI 操作和破坏性操作都必须经由此类执行。
    /// </summary>
    public static partial class OfficeToolExecutor
    {
        // ══════════════════════ Excel Pivot ══════════════════════

        private static OfficeToolExecutionResult _excelPivot(OfficeToolCall call, dynamic app, dynamic wb)
        {
            call.RequireAction("list", "create", "refresh");
            call.ValidateProperties("name", "sourceAddress", "destAddress", "rows", "columns", "values");

            if (call.Action == "list")
            {
                var pts = new List<string>();
                int pc = (int)wb.Worksheets.Count;
                for (int s = 1; s <= pc; s++)
                {
                    var ws = wb.Worksheets.Item(s);
                    int ptc = 0;
                    // A sheet whose PivotTables call throws is skipped instead of failing the
                    // whole listing.
                    try { ptc = (int)ws.PivotTables().Count; } catch { continue; }
                    // The MaxResults cap is checked inside the loop so a sheet with many pivots
                    // cannot overshoot it.
                    for (int ti = 1; ti <= ptc && pts.Count < call.MaxResults; ti++)
                    {
                        dynamic pt = ws.PivotTables(ti);
                        string name = Convert.ToString(pt.Name) ?? "";
                        string src = "";
                        // SourceData can throw for some pivots, so the source falls back to an
                        // empty string.
                        try { src = Convert.ToString(pt.SourceData) ?? ""; } catch { }
                        pts.Add(string.Format("sheet={0} name={1} source={2}", Convert.ToString(ws.Name) ?? "", name, src));
                    }
                    // Stops scanning further sheets once the cap is reached.
                    if (pts.Count >= call.MaxResults) break;
                }
                // The header gives the number of lines returned, which is limited by MaxResults.
                return OfficeToolExecutionResult.Ok(string.Format("pivotTables={0}\n", pts.Count) + string.Join("\n", pts));
            }

            if (call.Action == "refresh")
            {
                string pname = call.RequireString("name");
                dynamic ptr = _excelRequirePivot(wb, pname);
                // The pivot lookup runs before the preview check, so an unknown name fails even in
                // preview.
                if (call.Preview) return OfficeToolExecutionResult.Preview("would refresh PivotTable " + pname);
                ptr.RefreshTable();
                return OfficeToolExecutionResult.Ok("pivotRefreshed=" + pname);
            }

            // create
            string src2 = call.RequireString("sourceAddress");
            string dst = call.RequireString("destAddress");
            string pname2 = call.GetString("name");
            // Preview returns before any range is resolved, so bad addresses surface only on the
            // real run.
            if (call.Preview) return OfficeToolExecutionResult.Preview("would create PivotTable source=" + src2 + " dest=" + dst);
            {
                dynamic src = _excelResolveRange(wb, app, src2);
                dynamic dest = _excelResolveRange(wb, app, dst);
                dynamic cache = wb.PivotCaches().Create(1, src);
                // Without a name, a tick-based suffix from 0 to 9999 is used, e.g. ticks ending in
                // 1234 give "PivotTable1234".
                string ptname = string.IsNullOrWhiteSpace(pname2) ? "PivotTable" + (DateTime.Now.Ticks % 10000) : pname2;
                dynamic pt = cache.CreatePivotTable(dest, ptname);
                // Optionally add row/col/data fields
                string rows = call.GetString("rows");
                string cols = call.GetString("columns");
                string vals = call.GetString("values");
                // Fields are comma-separated and trimmed, so "Region, ,Year" yields Region and
                // Year. Orientation 1, 2 and 4 set row, column and data fields, and any field that
                // cannot be found or set is silently skipped.
                if (!string.IsNullOrWhiteSpace(rows)) foreach (string f in rows.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) { string fn = f.Trim(); if (fn.Length == 0) continue; try { dynamic fld = pt.PivotFields(fn); fld.Orientation = 1; } catch { } }
                if (!string.IsNullOrWhiteSpace(cols)) foreach (string f in cols.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) { string fn = f.Trim(); if (fn.Length == 0) continue; try { dynamic fld = pt.PivotFields(fn); fld.Orientation = 2; } catch { } }
                if (!string.IsNullOrWhiteSpace(vals)) foreach (string f in vals.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) { string fn = f.Trim(); if (fn.Length == 0) continue; try { dynamic fld = pt.PivotFields(fn); fld.Orientation = 4; } catch { } }
                return OfficeToolExecutionResult.Ok("pivotCreated name=" + ptname + " source=" + src2 + " dest=" + dst);
            }
        }
    }
}
