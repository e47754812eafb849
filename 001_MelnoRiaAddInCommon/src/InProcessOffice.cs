/*
 * Finds the live Office application object and reads from the host the add-in runs in. The
 * application and host name come from OfficeHostContext. ResolveApplication falls back to a
 * running instance looked up by ProgId, and ReadOpenItemPayload dispatches on the host string to a
 * reader for each host. The Word helpers find a document through the pane window, then the active
 * window, then the active document, and accept each only if its Name can still be read. COM
 * failures are caught and turned into null or an empty list, except in ResolveApplication, which
 * rethrows them as OfficeToolArgumentException.
 */
using MelnoRia.AddIn.Common.Tools;
using MelnoRia.Core.Logging;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace MelnoRia.AddIn.Common
{
    /// <summary>
    /// Reads context directly from the host application OM (Word/Outlook/PowerPoint/Excel), in-process.
    /// </summary>
    public static partial class InProcessOffice
    {
        private const int OpenItemBodyMaxChars = 12000;

        private static string[] _cachedClientFonts;

        /// <summary>COM resolution for tool calls: the hosting application first, then the running instance.</summary>
        public static object ResolveApplication(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
                throw new OfficeToolArgumentException("Office host is required.");

            // Trimming and lowercasing lets " Word " match the host name "word" and gives the
            // ProgId lookup a single spelling.
            var normalized = host.Trim().ToLowerInvariant();
            // The hosting application is reused only when the requested host is the one the add-in
            // runs in and an application is bound; any other host is reached as a separately
            // running instance.
            if (string.Equals(normalized, OfficeHostContext.Host, StringComparison.OrdinalIgnoreCase)
                && OfficeHostContext.Application != null)
            {
                return OfficeHostContext.Application;
            }

            var target = OfficeFileExport.ProgId(normalized);
            try
            {
                // This looks up an instance that is already running and never starts one; when
                // none is registered, COM throws and the user gets the host-not-open message.
                return Marshal.GetActiveObject(target);
            }
            catch (COMException)
            {
                throw new OfficeToolArgumentException(OfficeFileExport.HostNotOpenMessage(normalized));
            }
            catch (Exception)
            {
                throw new OfficeToolArgumentException(OfficeFileExport.HostNotOpenMessage(normalized));
            }
        }

        /// <summary>Reads the primary document/inspector/presentation/workbook from the running host.</summary>
        public static object ReadOpenItemPayload(OfficeHostSurface surface = null)
        {
            var app = OfficeHostContext.Application;
            // With no bound application, no reader runs.
            if (app == null) return null;

            // The match is case-sensitive against lowercase names, so any other host value returns
            // null.
            switch (OfficeHostContext.Host)
            {
                case "word":
                    return ReadWord(app, surface);
                case "outlook":
                    return ReadOutlook(app, surface);
                case "powerpoint":
                    return ReadPowerPoint(app);
                case "excel":
                    return ReadExcel(app);
                default:
                    return null;
            }
        }

        /// <summary>Lightweight host-connected check for UI polling.</summary>
        public static (bool OutlookAvailable, bool WordAvailable, bool PowerPointAvailable, bool ExcelAvailable, string HostInfo) Status(
            OfficeHostSurface surface = null)
        {
            var host = OfficeHostContext.Host;
            // All four flags come from the one host string, so at most one of them is true; only
            // the label touches the host's object model.
            var label = TryContextLabelLight(surface);
            return (
                host == "outlook",
                host == "word",
                host == "powerpoint",
                host == "excel",
                label);
        }

        /// <summary>
        /// Prefer the document shown in this add-in window (<c>Window.Document</c>),
        /// then <c>Application.ActiveWindow.Document</c>, then app-level active document.
        /// </summary>
        public static object ResolveWordDocument(object appObj = null, OfficeHostSurface surface = null)
        {
            if (appObj == null)
                appObj = OfficeHostContext.Application;
            if (appObj == null) return null;

            // The pane's own window is tried first, so the result follows the document this add-in
            // window shows, not whichever document has focus.
            if (surface?.ParentWindow != null)
            {
                try
                {
                    dynamic paneWindow = surface.ParentWindow;
                    var paneDoc = paneWindow.Document;
                    var alive = _aliveWordDocument(paneDoc);
                    if (alive != null) return alive;
                }
                catch { }

                // This is logged whenever the pane path did not return, including when Document
                // threw or was null.
                SupportLog.Info("word", "Pane Window.Document is dead — rebinding via ActiveDocument.");
            }

            try
            {
                dynamic app = appObj;

                try
                {
                    dynamic activeWindow = app.ActiveWindow;
                    if (activeWindow != null)
                    {
                        var windowDoc = _aliveWordDocument(activeWindow.Document);
                        if (windowDoc != null) return windowDoc;
                    }
                }
                catch { }

                // This is the last resort, and any dynamic binding failure on app ends at the null
                // return.
                return _aliveWordDocument((dynamic)app.ActiveDocument);
            }
            catch { }
            return null;
        }

        private static object _aliveWordDocument(dynamic doc)
        {
            if (doc == null) return null;
            // Reading Name forces a real COM call, and its value is discarded; a released or
            // closed document throws here and is reported as null.
            try { Convert.ToString(doc.Name); return (object)doc; }
            catch { return null; }
        }

        public static object ResolveOpenWordDocumentByName(string documentName, object appObj = null)
        {
            if (appObj == null)
                appObj = OfficeHostContext.Application;
            if (appObj == null || string.IsNullOrWhiteSpace(documentName)) return null;

            var wanted = documentName.Trim();
            try
            {
                dynamic app = appObj;
                object exact = null;
                object candidate = null;
                int candidateCount = 0;
                // Matching takes one pass. An exact Name or FullName match stops the loop at once,
                // while substring matches are only counted. For example, "report" against
                // "Report.docx" and "Old report.docx" gives two candidates and no exact match, so
                // the result is null.
                foreach (dynamic doc in (IEnumerable)app.Documents)
                {
                    string name = Convert.ToString(doc.Name) ?? "";
                    string full = "";
                    // FullName is read under its own guard, so a document whose FullName fails can
                    // still match on Name.
                    try { full = Convert.ToString(doc.FullName) ?? ""; }
                    catch { }
                    if (string.Equals(name, wanted, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(full, wanted, StringComparison.OrdinalIgnoreCase))
                    {
                        exact = doc;
                        break;
                    }
                    if (name.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0
                        || full.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        candidate = doc;
                        candidateCount++;
                    }
                }
                if (exact != null) return exact;
                // Two or more substring matches count as ambiguous and return null, not a guess.
                return candidateCount == 1 ? candidate : null;
            }
            catch { }
            return null;
        }

        public static List<string> ListOpenWordDocumentNames(object appObj = null, string activeName = null)
        {
            var names = new List<string>();
            if (appObj == null)
                appObj = OfficeHostContext.Application;
            if (appObj == null) return names;

            try
            {
                dynamic app = appObj;
                foreach (dynamic doc in (IEnumerable)app.Documents)
                {
                    string name = Convert.ToString(doc.Name) ?? "";
                    // Documents with an empty name are left out of the list.
                    if (name.Length == 0) continue;
                    // The active document is moved to index 0; if several names match it, the last
                    // one found ends up first.
                    if (activeName != null && string.Equals(name, activeName, StringComparison.OrdinalIgnoreCase))
                        names.Insert(0, name);
                    else
                        names.Add(name);
                }
            }
            catch { }

            // If enumeration fails partway, the names gathered so far are still returned.
            return names;
        }
    }
}
