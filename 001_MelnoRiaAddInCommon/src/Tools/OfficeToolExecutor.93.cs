/*
 * Converts task status codes between integers and camel-case names, and looks up Word styles by
 * name on a late-bound document object. Style lookups come in two forms: a yes/no probe, and a
 * lookup that turns failure into an argument error telling the caller which word_style actions to
 * use.
 */
using System;
using System.Text.Json;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static string _taskStatusName(int status)
        {
            switch (status)
            {
                case 0  : return "notStarted";
                case 1  : return "inProgress";
                case 2  : return "completed";
                case 3  : return "deferred";
                case 4  : return "waitingOnSomeoneElse";
                // Codes outside 0–4 still get a name, so 7 yields "unknown-7" instead of throwing.
                default : return "unknown-" + status;
            }
        }

        private static int _parseTaskStatus(string status)
        {
            // Matching ignores case and surrounding whitespace, so " Completed " yields 2.
            switch (status.Trim().ToLowerInvariant())
            {
                case "notstarted": return 0;
                case "inprogress": return 1;
                case "completed":  return 2;
                case "deferred":   return 3;
                default: throw new OfficeToolArgumentException("status must be notStarted|inProgress|completed|deferred.");
            }
        }

        /// <summary>True if a style with this name exists in the document or template.</summary>
        private static bool _styleExists(dynamic doc, string name)
        {
            // Existence is judged only by whether the indexer throws, so any exception, whatever
            // its cause, reads as absent.
            try { object probe = doc.Styles[name]; return true; }
            catch { return false; }
        }

        private static dynamic _requireStyle(dynamic doc, string name)
        {
            try { return doc.Styles[name]; }
            catch (Exception)
            {
                throw new OfficeToolArgumentException(
                    "Style '" + name + "' does not exist in this document. " +
                    "word_style action=list shows the styles in use; action=create adds a new one.");
            }
        }
    }
}
