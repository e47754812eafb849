/*
 * Lists or changes the slide masters and layouts of a PowerPoint presentation through late-bound
 * COM objects. The "list" action walks every design and its custom layouts by 1-based index, then
 * adds a theme line and a client font count, and returns all of it as text. The "apply" action
 * picks a slide by number, applies an optional template file, then applies a layout chosen by name
 * or by index, returning after the first layout step that runs. In preview mode the first step
 * that would act returns a description instead of changing anything.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _powerpointMaster(OfficeToolCall call, dynamic app, dynamic pres)
        {
            call.RequireAction("list", "apply");
            call.ValidateProperties("slide", "layoutName", "layoutIndex", "templatePath");
            int idx;
            dynamic slide;
            string template;
            string layoutName;
            double layoutIdxD;
            if (call.Action == "list")
            {
                var lines = new System.Collections.Generic.List<string>();
                int n = (int)pres.Designs.Count;
                for (int d = 1; d <= n; d++)
                {
                    dynamic design = pres.Designs.Item(d);
                    string dName = Convert.ToString(design.Name) ?? $"design-{d}";
                    int lc = (int)design.SlideMaster.CustomLayouts.Count;
                    lines.Add($"design={d} name={dName} layouts={lc}");
                    // The MaxResults cap only stops layout lines; a header line is still added for
                    // every design, so the output can pass MaxResults.
                    for (int i = 1; i <= lc && lines.Count < call.MaxResults; i++)
                    {
                        dynamic layout = design.SlideMaster.CustomLayouts.Item(i);
                        string ln = Convert.ToString(layout.Name) ?? "";
                        lines.Add($"  layout={i} name={ln}");
                    }
                }
                PowerPointBrandTheme theme = default;
                if (OfficeDigests.TryReadTheme(pres, out theme)) lines.Add(PowerPointBrand.FormatThemeLine(theme));
                // If reading client fonts fails, the error text is added as a line so the listing
                // still returns.
                try
                {
                    string[] fonts = InProcessOffice.ClientFontNames();
                    lines.Add($"clientFonts={fonts.Length} (passed to buildDeck automatically)");
                }
                catch (Exception fontEx)
                {
                    lines.Add("clientFonts=unavailable (" + fontEx.Message + ")");
                }
                // The header gives the design count, e.g. two designs give "designs=2" followed by
                // their lines.
                return OfficeToolExecutionResult.Ok($"designs={n}\n" + string.Join("\n", lines));
            }

            idx = call.RequireInt("slide");
            slide = pres.Slides.Item(idx);
            template = call.GetString("templatePath");
            // ApplyTemplate is called on the presentation, so it affects every slide, not only the
            // chosen one; the layout options below are still checked afterward.
            if (!string.IsNullOrWhiteSpace(template))
            {
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview($"would apply template {template} to slide={idx}");
                pres.ApplyTemplate(template);
            }

            layoutName = call.GetString("layoutName");
            if (!string.IsNullOrWhiteSpace(layoutName))
            {
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview($"would apply layout={layoutName} to slide={idx}");
                // The name is matched case-insensitively against the layouts of the slide's own
                // master, read after any template change; the first match is used.
                dynamic master = slide.Design.SlideMaster;
                int lc = (int)master.CustomLayouts.Count;
                dynamic found = null;
                for (int i = 1; i <= lc; i++)
                {
                    dynamic ly = master.CustomLayouts.Item(i);
                    if (string.Equals(Convert.ToString(ly.Name), layoutName, StringComparison.OrdinalIgnoreCase))
                    {
                        found = ly;
                        break;
                    }
                }
                if (found == null)
                    throw new OfficeToolArgumentException($"Layout '{layoutName}' not found. Run powerpoint_master action=list.");
                slide.CustomLayout = found;
                return OfficeToolExecutionResult.Ok($"layoutApplied slide={idx} layout={layoutName}");
            }

            if (call.TryGetDouble("layoutIndex", out layoutIdxD))
            {
                // The cast truncates, e.g. 2.9 becomes layout 2, and the 1-based index goes to
                // Item without a range check.
                int layoutIdx = (int)layoutIdxD;
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview($"would apply layoutIndex={layoutIdx} to slide={idx}");
                dynamic master = slide.Design.SlideMaster;
                dynamic layout = master.CustomLayouts.Item(layoutIdx);
                slide.CustomLayout = layout;
                return OfficeToolExecutionResult.Ok($"layoutApplied slide={idx} layoutIndex={layoutIdx}");
            }

            // Only reached when no layout option was given, so a template on its own ends the call
            // as a success.
            if (string.IsNullOrWhiteSpace(template))
                throw new OfficeToolArgumentException("apply needs layoutName, layoutIndex, or templatePath.");
            return OfficeToolExecutionResult.Ok($"templateApplied slide={idx}");
        }

    }
}
