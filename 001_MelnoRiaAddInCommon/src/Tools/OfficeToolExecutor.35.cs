/*
 * Handles a PowerPoint deck tool call. Export actions go to a separate export routine; apply
 * actions resolve an inbound file and either open it as a new presentation or hand it to the
 * insert or replace routines. Afterwards the inbound file, and its folder if left empty, are
 * deleted whatever the outcome.
 */
using System;
using System.Text.Json;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _powerpointDeck(OfficeToolCall call, dynamic app)
        {
            call.RequireAction("apply", "export");
            call.ValidateProperties("fileId", "mode", "format", "sectionName",
                "afterSlide");

            if (call.Action == "export")
                return _powerpointDeckExport(call, app);

            var inboundPath = OfficeFileExport.ResolveInbound(call);
            var mode = "new";
            // Mode defaults to new, also when the value is null; trimming and lowercasing let "
            // Insert " match insert.
            if (call.TryGetProperty("mode", out JsonElement modeEl))
                mode = (modeEl.GetString() ?? "new").Trim().ToLowerInvariant();
            if (mode != "new" && mode != "insert" && mode != "replace")
                throw new OfficeToolArgumentException(
                    "mode must be new, insert or replace.");
            // Insert and replace run inside the try, so cleanup follows them too.
            try
            {
                if (mode == "insert")
                    return _powerpointDeckInsert(call, app, inboundPath);
                if (mode == "replace")
                    return _powerpointDeckReplace(call, app, inboundPath);
                dynamic presentations = app.Presentations;
                // Opens as untitled with a window, not read-only, so the temporary path is never
                // the save target.
                dynamic pres = presentations.Open(inboundPath, 0, -1, -1);
                int count = (int)pres.Slides.Count;
                return OfficeToolExecutionResult.Ok(
                    $"Opened new presentation with {count} slide(s). " +
                    "The user can close without saving to discard.");
            }
            finally
            {
                // Cleanup errors are swallowed so they never replace the result or the original
                // exception.
                try { System.IO.File.Delete(inboundPath); } catch { }
                try
                {
                    var dir = System.IO.Path.GetDirectoryName(inboundPath);
                    // The folder is removed only if it still exists and has no entries.
                    if (!string.IsNullOrEmpty(dir)
                        && System.IO.Directory.Exists(dir)
                        && System.IO.Directory.GetFileSystemEntries(dir).Length == 0)
                    {
                        System.IO.Directory.Delete(dir);
                    }
                }
                catch { }
            }
        }
    }
}
