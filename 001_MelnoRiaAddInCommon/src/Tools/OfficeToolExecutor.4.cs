/*
 * Runs the document-level Word tool: it sends the apply, compare and export actions to their
 * helpers, returns a digest for get, and handles update itself. For update, it builds a list of
 * planned changes to revision tracking, revision display and protection. It then either returns
 * that list as a preview or writes it to the live document. A helper reads the mode property as
 * replace or new.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _wordDocument(OfficeToolCall call, dynamic doc)
        {
            call.RequireAction("get", "update", "apply", "export", "compare");
            call.ValidateProperties("trackRevisions", "showRevisions", "protect", "fileId", "mode", "format", "from", "to");

            if (call.Action == "apply")
            {
                return _wordDocumentApply(call, doc);
            }

            if (call.Action == "compare")
            {
                return _wordDocumentCompare(call, doc);
            }

            if (call.Action == "export")
            {
                return _wordDocumentExport(call, doc);
            }

            if (call.Action == "get")
            {
                return OfficeToolExecutionResult.Ok(OfficeDigests.BuildWord(doc));
            }

            // Only update gets this far, because RequireAction rejects any other action and the
            // four branches above return.
            if (!call.HasAnyProperty())
            {
                throw new OfficeToolArgumentException("action=update needs trackRevisions, showRevisions, and/or protect.");
            }

            var planned = new List<string>();

            // TryGetBool separates a missing setting from false, so only the settings that were
            // supplied are compared.
            bool trackSet = call.TryGetBool("trackRevisions", out var trackValue);
            bool showSet = call.TryGetBool("showRevisions", out var showValue);
            var protectValue = call.GetString("protect");

            if (trackSet)
            {
                // A change is planned only when it differs from the document; for example,
                // TrackRevisions true with a requested true adds nothing.
                bool current = (bool)doc.TrackRevisions;
                if (current != trackValue)
                {
                    planned.Add($"trackRevisions: {current} -> {trackValue}");
                }
            }

            if (showSet)
            {
                bool current = (bool)doc.ShowRevisions;
                if (current != showValue)
                {
                    planned.Add($"showRevisions: {current} -> {showValue}");
                }
            }

            // Protect is planned whenever it is given, without comparing it to the current
            // protection.
            if (!string.IsNullOrWhiteSpace(protectValue))
            {
                planned.Add("protect=" + protectValue);
            }

            // A preview leaves the document untouched, and an empty plan is an error rather than
            // an empty preview.
            if (call.Preview)
            {
                if (planned.Count == 0)
                {
                    throw OfficeToolArgumentException.ForRule("NO_OP_WRITE", "document settings already match the request.");
                }

                return OfficeToolExecutionResult.Preview("would change:\n" + string.Join("\n", planned));
            }

            if (trackSet)
            {
                if ((bool)doc.TrackRevisions != trackValue)
                {
                    doc.TrackRevisions = trackValue;
                }
            }

            if (showSet)
            {
                if ((bool)doc.ShowRevisions != showValue)
                {
                    doc.ShowRevisions = showValue;
                }
            }

            if (!string.IsNullOrWhiteSpace(protectValue))
            {
                _wordApplyProtect(doc, protectValue);
            }

            // This throws only when neither setting differed and protect was absent, so no write
            // happened.
            if (planned.Count == 0)
            {
                throw OfficeToolArgumentException.ForRule("NO_OP_WRITE", "document settings already match the request.");
            }

            // For example, "changed=2\ntrackRevisions: False -> True\nprotect=readOnly" when two
            // changes apply.
            return OfficeToolExecutionResult.Ok($"changed={planned.Count}\n" + string.Join("\n", planned));
        }

        private static string _wordApplyMode(OfficeToolCall call)
        {
            var mode = "replace";
            if (call.TryGetProperty("mode", out var modeElement))
            {
                // When mode is absent or JSON null, it defaults to replace; otherwise it is
                // trimmed and lowercased, so " New " is accepted as new.
                mode = (modeElement.GetString() ?? "replace").Trim().ToLowerInvariant();
            }

            if (mode != "new" && mode != "replace")
            {
                throw new OfficeToolArgumentException("mode must be replace or new.");
            }

            return mode;
        }
    }
}
