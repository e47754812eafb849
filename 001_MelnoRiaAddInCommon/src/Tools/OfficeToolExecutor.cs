/*
 * Parses a named Office tool call from its JSON arguments and dispatches it to the Word, Outlook,
 * PowerPoint or Excel handler. A destructive call that arrives without a preview is turned into
 * one, unless the caller passes ignorePreview. When a destructive call yields a preview, the
 * result is flagged for confirmation in the pane. Every path, including parse failures and thrown
 * exceptions, returns through _logged. Word calls are serialized on a shared lock, and Word writes
 * run inside a single undo entry with screen updating frozen and a paragraph index bound to the
 * document.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using MelnoRia.Core.Logging;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private const int TextPreviewChars = 220;
        private const int StyleScanParagraphs = 400;
        private const int RenderMaxSlides = 12;
        private const int RenderDefaultWidth = 960;
        private const int RenderDefaultHeight = 540;
        /// <summary>
        /// 2097152 is 2 × 1024 × 1024 bytes.
        /// </summary>
        private const int OutlookAttachmentMaxBytes = 2097152;
        private const int OutlookFolderCalendar = 9;
        private const int OutlookAppointmentItem = 1;
        private const int OutlookRecurrenceOccurrence = 2;
        private const int OutlookRecurrenceException = 3;

        public static OfficeToolExecutionResult Execute(string toolName, JsonElement args, OfficeHostSurface surface = null, bool ignorePreview = false)
        {
            // Declared outside the try so the catch blocks can hand it to _logged; it stays null
            // when Parse throws, and the log label then falls back to the raw toolName.
            OfficeToolCall call = null;
            try
            {
                call = OfficeToolCall.Parse(toolName, args, ignorePreview);
                string confirmReason;
                // Reports whether the call counts as destructive and passes back the reason to
                // show in the confirmation text.
                bool destructive = OfficeDestructiveness.TryRequireConfirm(call, out confirmReason);
                // With ignorePreview set, a destructive call runs as requested; otherwise a
                // non-preview destructive call is rewritten into a preview.
                if (destructive && !ignorePreview && !call.Preview)
                {
                    call = call.AsForcedPreview();
                }

                OfficeToolExecutionResult result;
                switch (call.Host)
                {
                    case "word":
                        result = _executeWordWithUndo(call, surface);
                        break;
                    case "outlook":
                        result = _executeOutlook(call, surface);
                        break;
                    case "powerpoint":
                        result = _executePowerPoint(call);
                        break;
                    case "excel":
                        result = _executeExcel(call);
                        break;
                    default:
                        result = OfficeToolExecutionResult.Fail("Unknown Office host: " + call.Host);
                        break;
                }

                // Only destructive calls that ended as previews get the confirm flag; a completed
                // write or a non-destructive preview is returned unchanged.
                if (destructive && result.IsPreview)
                {
                    result.RequiresPaneConfirm = true;
                    result.ConfirmReason = confirmReason ?? "destructive write";
                    // The ordinal prefix check keeps the PANE_CONFIRM banner from being added
                    // twice when a handler's data already starts with it.
                    if (!result.Data.StartsWith("PANE_CONFIRM:", StringComparison.Ordinal))
                        result.Data = "PANE_CONFIRM: " + result.ConfirmReason + " — press Bestätigen in the pane (button appears while the agent runs). Model flags cannot skip this. Do not ask the user for a missing button.\n" + result.Data;
                }

                return _logged(call, toolName, args, result);
            }
            catch (OfficeToolArgumentException argEx)
            {
                return _logged(call, toolName, args, OfficeToolExecutionResult.Fail(argEx.Message));
            }
            catch (Exception ex)
            {
                // Any other exception also becomes a failed result carrying its message, so
                // Execute never throws to its caller.
                return _logged(call, toolName, args, OfficeToolExecutionResult.Fail(ex.Message));
            }
        }

        // Writes run inside one Undo entry; reads, previews, renders, apply and export run directly.
        private static OfficeToolExecutionResult _executeWordWithUndo(OfficeToolCall call, OfficeHostSurface surface)
        {
            // The lock covers both the direct path and the undo-wrapped path, so only one Word
            // call at a time enters _executeWord through this method.
            lock (_wordComLock)
            {
                if (call.IsReadAction || call.Preview || call.Resource == "render" || call.Action == "apply" || call.Action == "export")
                {
                    return _executeWord(call, surface);
                }
                // The undo entry is labelled with the tool name followed by the action.
                return WordUndo.Run(InProcessOffice.ResolveApplication("word"),
                    call.ToolName + " " + call.Action,
                    () => _executeWord(call, surface));
            }
        }

        private static OfficeToolExecutionResult _logged(OfficeToolCall call, string toolName, JsonElement args, OfficeToolExecutionResult result)
        {
            // A parsed call is logged as "<tool> action=<action> target=<description>".
            string label = call == null ? toolName : call.ToolName + " action=" + call.Action + " target=" + call.Target.Describe();
            if (!result.Success)
            {
                // Arguments are truncated to 400 characters in failure entries. Successful data
                // has its newlines turned into " | " and is cut to 200 characters, so each entry
                // stays on one line.
                SupportLog.Warn("tool", label + " FAILED: " + result.Error + " args=" + _shorten(args.ToString(), 400));
                return result;
            }
            string kind = result.IsPreview ? "preview" : "ok";
            SupportLog.Info("tool", label + " " + kind + ": " + _shorten(result.Data.Replace("\n", " | "), 200));
            return result;
        }

        private static OfficeToolExecutionResult _executeWord(OfficeToolCall call, OfficeHostSurface surface)
        {
            object app = InProcessOffice.ResolveApplication("word");
            // A document apply in "new" mode is handled before any document is resolved, so it
            // runs with a null document and needs no document open for the pane.
            if (call.Resource == "document" && call.Action == "apply" && _wordApplyMode(call) == "new")
            {
                return _wordDocumentApply(call, null);
            }

            // This InvalidOperationException reaches Execute's general catch and becomes a failed
            // result.
            object doc = InProcessOffice.ResolveWordDocument(app, surface) ?? throw new InvalidOperationException("No Word document for this pane.");
            object selection = InProcessOffice.ResolveWordSelection(app, surface);
            // A document name overrides the pane's document, and a name that matches no open
            // document fails the call.
            if (!string.IsNullOrWhiteSpace(call.DocumentName))
            {
                object namedDoc = InProcessOffice.ResolveOpenWordDocumentByName(call.DocumentName, app);
                if (namedDoc == null)
                {
                    throw new OfficeToolArgumentException("No open Word document matches document=" + call.DocumentName + ". Open documents: " + string.Join(", ", InProcessOffice.ListOpenWordDocumentNames(app)) + ". Pass the file name exactly as listed (e.g. document=Changes.docx).");
                }
                doc = namedDoc;
                // The pane's selection belongs to another document, so it is dropped.
                selection = null;
            }
            Func<OfficeToolExecutionResult> action = () =>
            {
                // One operation is dispatched directly; any other count goes through the operation
                // set.
                var ops = call.ExpandOperationItems();
                if (ops.Count == 1)
                    return _dispatchWord(ops[0], doc, selection);
                return _executeWordOperationsSet(ops, doc, selection);
            };
            // Screen updating is frozen for writes only.
            bool freezeScreen = !call.IsReadAction && !call.Preview;
            // The closure captures doc and selection after the name override, so the action works
            // on the named document with no selection.
            return _withWordInvoke(app, doc, freezeScreen, action);
        }

        /// <summary>Runs a Word action with the paragraph index bound to the document. When
        /// freezeScreen is set, screen updating is switched off while the action runs and
        /// restored afterwards; both steps are best-effort.</summary>
        private static OfficeToolExecutionResult _withWordInvoke(object wordObj, object docObj, bool freezeScreen, Func<OfficeToolExecutionResult> action)
        {
            dynamic app = wordObj;
            // froze records whether ScreenUpdating was actually switched off. If reading or
            // setting it throws, froze stays false and the finally block leaves the setting alone.
            bool prevUpdating = true;
            bool froze = false;
            if (freezeScreen)
            {
                try
                {
                    prevUpdating = (bool)app.ScreenUpdating;
                    app.ScreenUpdating = false;
                    froze = true;
                }
                catch { }
            }
            try
            {
                // The paragraph index lives only for this invoke.
                using (WordParagraphIndex.Bind(docObj))
                {
                    return action();
                }
            }
            finally
            {
                if (froze)
                {
                    // The earlier value is restored rather than true, so screen updating that was
                    // already off stays off.
                    try { app.ScreenUpdating = prevUpdating; }
                    catch { }
                }
            }
        }
    }
}
