/*
 * Routes a PowerPoint tool call to a handler chosen by its resource name, after resolving the
 * in-process PowerPoint application. Every handler except the deck one also receives the active
 * presentation, and an unknown resource yields a failed result rather than an exception.
 */
using System;
using System.Text.Json;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _executePowerPoint(OfficeToolCall call)
        {
            dynamic app = InProcessOffice.ResolveApplication("powerpoint");
            // Deck calls are dispatched before the active presentation is read, so no open
            // presentation is needed at this point.
            if (call.Resource == "deck")
            {
                return _powerpointDeck(call, app);
            }
            // A missing active presentation throws here instead of returning a failed result.
            dynamic pres = app.ActivePresentation ?? throw new InvalidOperationException("No active PowerPoint presentation.");
            // Render is the only handler given the presentation without the application.
            return call.Resource switch
            {
                "presentation" => _powerpointPresentation(call, app, pres),
                "slide" => _powerpointSlide(call, app, pres),
                "content" => _powerpointContent(call, app, pres),
                "format" => _powerpointFormat(call, app, pres),
                "image" => _powerpointImage(call, app, pres),
                "shape" => _powerpointShape(call, app, pres),
                "master" => _powerpointMaster(call, app, pres),
                "section" => _powerpointSection(call, app, pres),
                "table" => _powerpointTable(call, app, pres),
                "chart" => _powerpointChart(call, app, pres),
                "render" => _powerpointRender(call, pres),
                _ => OfficeToolExecutionResult.Fail("Unknown PowerPoint resource: " + call.Resource),
            };
        }
    }
}
