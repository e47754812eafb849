/*
 * Runs a PowerPoint chart tool call (list, create, update or delete) on the slide picked by the
 * "index" argument, using late-bound COM access. List walks the slide's shapes and reports those
 * that hold a chart. Create adds a chart, then fills in its data and title, and removes the new
 * shape if either step fails. Update and delete first check that the given shapeIndex holds a
 * chart. Each of the three changing actions returns a preview message instead of acting when the
 * call is in preview mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _powerpointChart(OfficeToolCall call, dynamic app, dynamic pres)
        {
            // Action and property names are checked before the slide is looked up, so a bad call
            // fails without touching the presentation.
            call.RequireAction("list", "create", "update", "delete");
            call.ValidateProperties("index", "shapeIndex", "chartType", "values", "title", "position", "placeholder", "left", "top", "width", "height");
            int si = call.RequireInt("index");
            dynamic slide = pres.Slides[si];

            if (call.Action == "list")
            {
                var charts = new List<string>();
                int n = (int)slide.Shapes.Count;
                // The 1-based loop index is the number reported as shapeIndex, which update and
                // delete later take back; scanning stops once MaxResults charts are found.
                for (int i = 1; i <= n && charts.Count < call.MaxResults; i++)
                {
                    dynamic sh = slide.Shapes[i];
                    if (!_powerpointShapeHasChart(sh)) continue;
                    string title = "";
                    // A failure while reading the title is swallowed, so the chart is still
                    // listed, just without a title.
                    try
                    {
                        if ((bool)sh.Chart.HasTitle)
                        {
                            title = Convert.ToString(sh.Chart.ChartTitle.Text) ?? "";
                        }
                    }
                    catch { }
                    charts.Add(string.IsNullOrWhiteSpace(title) ? string.Format("shapeIndex={0}", i) : string.Format("shapeIndex={0} title={1}", i, title));
                }
                return OfficeToolExecutionResult.Ok(string.Format("charts={0}\n", charts.Count) + string.Join("\n", charts));
            }

            if (call.Action == "create")
            {
                string type = call.GetEnum("chartType", "column", "column", "line", "bar", "pie");
                // Any chartType other than line, bar or pie, including the default column, maps to
                // 51.
                int xlType = type == "line" ? 4 : type == "bar" ? 57 : type == "pie" ? 5 : 51;
                float L, T; string place;
                (L, T, place) = _powerpointResolveCanvasPlace((object)slide, call);
                // Size falls back to 600 by 400 when width or height is omitted; position comes
                // from the canvas-placement helper.
                float W = 600f, H = 400f;
                if (call.TryGetDouble("width", out double wd)) W = (float)wd;
                if (call.TryGetDouble("height", out double hd)) H = (float)hd;

                if (call.Preview)
                    return OfficeToolExecutionResult.Preview(string.Format("would create {0} chart on slide={1} place={2}", type, si, place));

                dynamic chart = slide.Shapes.AddChart2(-1, xlType, L, T, W, H);
                dynamic ch;
                try
                {
                    ch = chart.Chart;
                    var data = call.GetStringMatrix("values");
                    if (data.Count > 0)
                    {
                        _powerpointReplaceChartData(ch, data);
                    }
                    string title = call.GetString("title");
                    if (!string.IsNullOrWhiteSpace(title))
                    {
                        ch.HasTitle = true;
                        ch.ChartTitle.Text = title;
                    }
                    // The new chart is taken to be the last shape, so the shape count is reported
                    // as its shapeIndex.
                    int idx = (int)slide.Shapes.Count;
                    return OfficeToolExecutionResult.Ok(string.Format("chartCreated slide={0} shapeIndex={1} ", si, idx) + "type=" + type + " place=" + place);
                }
                catch
                {
                    // The half-built chart is removed before the original exception is rethrown; a
                    // failure during removal is ignored so it cannot hide that exception.
                    try { chart.Delete(); } catch { }
                    throw;
                }
            }

            int ci = call.RequireInt("shapeIndex");
            dynamic cd = slide.Shapes[ci];
            // This guard keeps update and delete from acting on a shape that has no chart.
            if (!_powerpointShapeHasChart(cd))
            {
                throw new OfficeToolArgumentException(
                    string.Format("shapeIndex={0} is not a chart on slide={1}. ", ci, si) +
                    "Call powerpoint_chart action=list first; never guess indices, and never use delete/update on non-chart shapes.");
            }
            if (call.Action == "delete")
            {
                if (call.Preview) return OfficeToolExecutionResult.Preview(string.Format("would delete chart shape={0} on slide={1}", ci, si));
                cd.Delete();
                return OfficeToolExecutionResult.Ok(string.Format("chartDeleted slide={0} shape={1}", si, ci));
            }
            string newt = call.GetString("title");
            var matrix = call.GetStringMatrix("values");
            if (call.Preview) return OfficeToolExecutionResult.Preview(string.Format("would update chart slide={0} shape={1}", si, ci));
            dynamic cc = cd.Chart;
            // An empty values matrix leaves the chart data as it is, and a blank title leaves the
            // current title in place.
            if (matrix.Count > 0)
            {
                _powerpointReplaceChartData(cc, matrix);
            }
            if (!string.IsNullOrWhiteSpace(newt))
            {
                cc.HasTitle = true;
                cc.ChartTitle.Text = newt;
            }
            return OfficeToolExecutionResult.Ok(string.Format("chartUpdated slide={0} shape={1}", si, ci));
        }
    }
}
