/*
 * Runs a chart tool call against an Excel workbook: listing charts across worksheets, creating a
 * chart from a range, changing a chart's title or source range, or deleting one. The call's action
 * picks the branch, and each changing branch returns a preview message before touching the
 * workbook when the call is in preview mode. Ranges and named charts are resolved through shared
 * helpers of the partial class, and every branch reports back as a single text result.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.Web.WebView2.Core;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// Consumes OfficeToolCall, produces OfficeToolExecutionResult.
    /// </summary>
    public static partial class OfficeToolExecutor
    {
        /// <summary>
        /// Accepts only the four listed actions and the listed properties; the workbook and
        /// application arrive as late-bound COM objects, so member errors surface at run time.
        /// </summary>
        private static OfficeToolExecutionResult _excelChart(OfficeToolCall call, dynamic app, dynamic wb)
        {
            call.RequireAction("list", "create", "update", "delete");
            call.ValidateProperties("name", "index", "address", "sourceAddress", "chartType", "title",
                                    "left", "top", "width", "height");
            if (call.Action == "list")
            {
                var rows = new List<string>();
                // Worksheets and their chart collections are indexed from 1, so both loops run
                // from 1 to Count inclusive.
                int s = (int)wb.Worksheets.Count;
                for (int si = 1; si <= s; si++)
                {
                    dynamic ws = wb.Worksheets.Item(si);
                    int n;
                    // A sheet whose ChartObjects call fails is skipped rather than ending the
                    // listing.
                    try { n = (int)ws.ChartObjects().Count; }
                    catch { continue; }
                    // MaxResults caps the total across all sheets: with a cap of 2 and three
                    // charts on the first sheet, two rows are added and the outer loop then
                    // breaks.
                    for (int i = 1; i <= n && rows.Count < call.MaxResults; i++)
                    {
                        dynamic charto = ws.ChartObjects(i);
                        string name = Convert.ToString(charto.Name) ?? "";
                        rows.Add(string.Format("sheet={0} name={1} index={2}", Convert.ToString(ws.Name), name, i));
                    }
                    if (rows.Count >= call.MaxResults) break;
                }
                // The first line gives the number of rows returned, which is the capped count
                // rather than the workbook's full chart count.
                return OfficeToolExecutionResult.Ok("charts=" + rows.Count + "\n" + string.Join("\n", rows));
            }
            if (call.Action == "create")
            {
                string address = call.RequireString("address");
                string chartType = call.RequireString("chartType");
                // Preview returns before the range is resolved, so a bad address is not reported
                // in preview.
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview("would create chart type=" + chartType + " source=" + address);
                var rng = _excelResolveRange(wb, app, address);
                dynamic ws = rng.Worksheet;
                // Defaults are in points; with only width=500 given, the chart box is 100, 100,
                // 500, 225.
                double left = 100, top = 100, width = 375, height = 225;
                double tmp;
                if (call.TryGetDouble("left", out tmp)) left = tmp;
                if (call.TryGetDouble("top", out tmp)) top = tmp;
                if (call.TryGetDouble("width", out tmp)) width = tmp;
                if (call.TryGetDouble("height", out tmp)) height = tmp;
                dynamic charto = ws.ChartObjects().Add(left, top, width, height);
                charto.Chart.SetSourceData(rng);
                int xlRet;
                // Trimming and lowercasing let " Pie " match, while any other name throws.
                switch (chartType.Trim().ToLowerInvariant())
                {
                    case "column": xlRet = 51; break;
                    case "line": xlRet = 4; break;
                    case "bar": xlRet = 57; break;
                    case "pie": xlRet = 5; break;
                    default:
                        throw new OfficeToolArgumentException("chartType must be column|line|bar|pie.");
                }
                charto.Chart.ChartType = xlRet;
                string cname = call.GetString("name");
                // A blank name keeps the name Excel assigned, and the result reads the name back
                // from the chart either way.
                if (!string.IsNullOrWhiteSpace(cname)) charto.Name = cname;
                return OfficeToolExecutionResult.Ok(string.Format("chartCreated name={0} type={1}", Convert.ToString(charto.Name), chartType));
            }
            if (call.Action == "update")
            {
                string name = call.RequireString("name");
                dynamic charto = _excelRequireChart(wb, name);
                var details = new List<string>();
                string title = call.GetString("title");
                string sourceAddress = call.GetString("sourceAddress");
                // At least one of title or sourceAddress must be non-blank, otherwise the update
                // has nothing to do.
                if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(sourceAddress))
                    throw new OfficeToolArgumentException("action=update needs title= and/or sourceAddress=.");
                if (call.Preview)
                {
                    if (!string.IsNullOrWhiteSpace(title)) details.Add("title=" + title);
                    if (!string.IsNullOrWhiteSpace(sourceAddress)) details.Add("sourceAddress=" + sourceAddress);
                    return OfficeToolExecutionResult.Preview("would update chart " + name + ": " + string.Join(", ", details));
                }
                if (!string.IsNullOrWhiteSpace(title))
                {
                    // The title text is set after HasTitle is switched on, so the ChartTitle it
                    // writes to is the one the chart shows.
                    charto.Chart.HasTitle = true;
                    charto.Chart.ChartTitle.Text = title;
                    details.Add("title");
                }
                if (!string.IsNullOrWhiteSpace(sourceAddress))
                {
                    var rng = _excelResolveRange(wb, app, sourceAddress);
                    charto.Chart.SetSourceData(rng);
                    details.Add("sourceAddress");
                }
                // Details list only the parts that changed, e.g. "chartUpdated name=Sales title".
                return OfficeToolExecutionResult.Ok("chartUpdated name=" + name + " " + string.Join(" ", details));
            }
            // Any action that reaches this point is treated as delete; the chart is looked up
            // before the preview check, so a missing name fails in preview too.
            string targetName = call.RequireString("name");
            dynamic target = _excelRequireChart(wb, targetName);
            if (call.Preview) return OfficeToolExecutionResult.Preview("would delete chart " + targetName);
            target.Delete();
            return OfficeToolExecutionResult.Ok("chartDeleted=" + targetName);
        }
    }
}
