/*
 * Handles an Outlook task tool call with four actions: list, get, create and update. Before
 * branching, it validates the action and allowed properties and opens the items of the session's
 * default folder numbered 13, which every branch treats as tasks. List and get only read fields.
 * Create and update write fields and save, unless the call is a preview, which returns a
 * description and changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _outlookTask(OfficeToolCall call)
        {
            call.RequireAction("list", "get", "create", "update");
            call.ValidateProperties("index", "subject", "dueDate", "body", "status", "task");
            dynamic application = InProcessOffice.ResolveApplication("outlook");
            dynamic outlookNamespace = application.Session;
            // Falls back to asking the application for the MAPI namespace when Session yields
            // null.
            if (outlookNamespace == null)
                outlookNamespace = application.GetNamespace("MAPI");
            dynamic folder = outlookNamespace.GetDefaultFolder(13);
            dynamic items = folder.Items;
            if (call.Action == "list")
            {
                // Caps the listing at MaxResults, so the header reports the number listed, not the
                // folder size: with 40 items and MaxResults 25 it prints tasks=25 followed by #1
                // to #25.
                int total = Math.Min((int)items.Count, call.MaxResults);
                var listLines = new List<string> { $"tasks={total}" };
                // Items are addressed from 1, and the same 1-based number is what get and update
                // take as index.
                for (int i = 1; i <= total; i++)
                {
                    dynamic item = items.Item(i);
                    string subject = Convert.ToString(item.Subject) ?? "";
                    string due = "";
                    // A due date that will not cast to DateTime is swallowed and shown empty, and
                    // an unreadable status stays 0 before being named.
                    try { due = ((DateTime)item.DueDate).ToString("yyyy-MM-dd"); } catch { }
                    int status = 0;
                    try { status = Convert.ToInt32(item.Status); } catch { }
                    listLines.Add($"#{i} subject={subject} due={due} status={_taskStatusName(status)}");
                }
                return OfficeToolExecutionResult.Ok(string.Join("\n", listLines));
            }

            if (call.Action == "get")
            {
                int index = call.RequireInt("index");
                dynamic item = items.Item(index);
                string subject = Convert.ToString(item.Subject) ?? "";
                string body = Convert.ToString(item.Body) ?? "";
                string due = "";
                try { due = ((DateTime)item.DueDate).ToString("yyyy-MM-dd"); } catch { }
                int status = 0;
                try { status = Convert.ToInt32(item.Status); } catch { }
                // The body is cut by _shorten to at most 2000 characters, while the other fields
                // are printed whole.
                return OfficeToolExecutionResult.Ok(
                    $"index={index}\nsubject={subject}\ndue={due}\nstatus={_taskStatusName(status)}\n" +
                    "body=" + _shorten(body, 2000));
            }

            if (call.Action == "create")
            {
                string subject = call.RequireString("subject");
                // Preview returns after only the subject has been checked, before any item exists.
                if (call.Preview) return OfficeToolExecutionResult.Preview("would create task subject=" + subject);
                dynamic created = application.CreateItem(3);
                created.Subject = subject;
                string dueDate = call.GetString("dueDate");
                // Unlike update, create silently skips a dueDate that does not parse.
                if (!string.IsNullOrWhiteSpace(dueDate) && DateTime.TryParse(dueDate, out DateTime due1))
                    created.DueDate = due1;
                string body2 = call.GetString("body");
                if (!string.IsNullOrWhiteSpace(body2)) created.Body = body2;
                string status2 = call.GetString("status");
                if (!string.IsNullOrWhiteSpace(status2)) created.Status = _parseTaskStatus(status2);
                // The item bag is applied after the named fields, so its settings are made last,
                // just before Save.
                _outlookApplyItemBag(created, call, "task", requireUnsent: false);
                created.Save();
                return OfficeToolExecutionResult.Ok("taskCreated subject=" + subject);
            }

            // After RequireAction, any action that reaches this point is update.
            int indexU = call.RequireInt("index");
            dynamic existing = items.Item(indexU);
            var updateChanges = new List<string>();
            string newSubject = call.GetString("subject");
            if (!string.IsNullOrWhiteSpace(newSubject)) updateChanges.Add("subject=" + newSubject);
            string dueDateU = call.GetString("dueDate");
            // Preview shows the raw dueDate text; one that does not parse is refused here.
            if (!string.IsNullOrWhiteSpace(dueDateU) && !DateTime.TryParse(dueDateU, out _))
                throw new OfficeToolArgumentException("dueDate must be a parseable date (ISO preferred).");
            if (!string.IsNullOrWhiteSpace(dueDateU)) updateChanges.Add("due=" + dueDateU);
            string newBody = call.GetString("body");
            // Only the word body is recorded, so a long new body does not flood the summary.
            if (!string.IsNullOrWhiteSpace(newBody)) updateChanges.Add("body");
            string statusU = call.GetString("status");
            if (!string.IsNullOrWhiteSpace(statusU)) updateChanges.Add("status=" + statusU);
            var updateBag = OfficePropertyBag.Read(call, "task", "task");
            // An update with no named field and an empty task bag is refused before anything is
            // written.
            if (updateChanges.Count == 0 && updateBag.Count == 0)
                throw new OfficeToolArgumentException("action=update needs at least one field (subject, dueDate, body, status) or task={…}.");
            if (call.Preview)
            {
                // The preview joins the named changes with the bag's preview lines and returns
                // without touching the item.
                updateChanges.AddRange(OfficePropertyBag.PreviewLines(updateBag, "task"));
                return OfficeToolExecutionResult.Preview($"would update task #{indexU}: {string.Join(", ", updateChanges)}");
            }
            if (!string.IsNullOrWhiteSpace(newSubject)) existing.Subject = newSubject;
            // The date was already checked above, so TryParse is expected to succeed here and only
            // converts the text.
            if (!string.IsNullOrWhiteSpace(dueDateU) && DateTime.TryParse(dueDateU, out DateTime due2)) existing.DueDate = due2;
            if (!string.IsNullOrWhiteSpace(newBody)) existing.Body = newBody;
            if (!string.IsNullOrWhiteSpace(statusU)) existing.Status = _parseTaskStatus(statusU);
            // The bag's change descriptions are appended so the result lists every change, and
            // Save then persists them.
            updateChanges.AddRange(_outlookApplyItemBag(existing, call, "task", requireUnsent: false));
            existing.Save();
            return OfficeToolExecutionResult.Ok($"taskUpdated #{indexU} {string.Join(", ", updateChanges)}");
        }
    }
}
