/*
 * Handles the PowerPoint presentation tool call: get returns a digest of the presentation for the
 * current slide, and update changes slide size and other properties. Each update step writes only
 * when the call is not a preview and appends a description to a list, which builds the result
 * message and, when empty, means nothing was requested.
 */
using System;
using System.Windows.Forms;

namespace MelnoRia.AddIn.Common.Tools {
    public static partial class OfficeToolExecutor {
        static OfficeToolExecutionResult _powerpointPresentation(OfficeToolCall call, dynamic app, dynamic pres) {
            call.RequireAction("get", "update");
            call.ValidateProperties("width", "height", "orientation", "presentation", "pageSetup");

            if(call.Action == "get") {
                // Stays 0 when the active window has no slide view, since any failure reading the
                // index is swallowed.
                var slideIndex = 0;
                try { slideIndex = (int)app.ActiveWindow.View.Slide.SlideIndex; }
                catch { }
                return OfficeToolExecutionResult.Ok(OfficeDigests.BuildPowerPoint(pres, slideIndex));
            }

            var perfs = new System.Collections.Generic.List<string>();

            var orientation = call.GetString("orientation");
            if(!string.IsNullOrWhiteSpace(orientation)) {
                float w, h;
                // Sizes are in points: 960 by 540 is 16:9, 720 by 540 is 4:3, and portrait swaps
                // the 4:3 pair.
                switch(orientation.Trim().ToLowerInvariant()) {
                case "widescreen": w = 960f; h = 540f; break;
                case "landscape":  w = 720f; h = 540f; break;
                case "portrait":   w = 540f; h = 720f; break;
                default: throw new OfficeToolArgumentException("orientation must be landscape|portrait|widescreen.");
                }
                if(!call.Preview) {
                    pres.PageSetup.SlideWidth  = w;
                    pres.PageSetup.SlideHeight = h;
                }
                perfs.Add("orientation=" + orientation);
            }

            // Runs after orientation, so an explicit width or height overrides that dimension,
            // e.g. widescreen with height=600 gives 960 by 600.
            if(call.TryGetDouble("width", out var widthPt)) {
                if(!call.Preview) pres.PageSetup.SlideWidth = (float)widthPt;
                perfs.Add(string.Format("width={0}", widthPt));
            }
            if(call.TryGetDouble("height", out var heightPt)) {
                if(!call.Preview) pres.PageSetup.SlideHeight = (float)heightPt;
                perfs.Add(string.Format("height={0}", heightPt));
            }

            // The bags receive the preview flag and return their own descriptions, which count
            // toward the empty check below.
            perfs.AddRange(_applyObjectBag(pres, call, "presentation", call.Preview));
            perfs.AddRange(_applyObjectBag(pres.PageSetup, call, "pageSetup", call.Preview));

            if(perfs.Count == 0)
                throw new OfficeToolArgumentException("action=update needs width, height, orientation, presentation={…} or pageSetup={…}.");
            if(call.Preview)
                return OfficeToolExecutionResult.Preview("would update page setup: " + string.Join(", ", perfs));
            return OfficeToolExecutionResult.Ok("presentationUpdated " + string.Join(", ", perfs));
        }
    }
}
