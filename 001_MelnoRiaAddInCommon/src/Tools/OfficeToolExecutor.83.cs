/*
 * Handles one Outlook calendar tool call with the actions list, get, create and update. It
 * resolves the running Outlook application and its session. For list, get, update and create with
 * position=before/after, it picks a calendar folder with _outlookCalendarFolder and fetches
 * upcoming items with _outlookUpcomingAppointments. An index is therefore a 1-based position in
 * what that helper returns, which is the numbering list prints. Create and update check
 * call.Preview and return a description before any item is created or written. Results are plain
 * text, with lines joined by newlines.
 */
using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _outlookAppointment(OfficeToolCall call)
        {
            // The action is checked against these four names. Because list, get and create each
            // end in a return, the code after the create block runs only for update.
            call.RequireAction("list", "get", "create", "update");
            // The accepted property names. "appointment" is the property bag later read by
            // OfficePropertyBag.Read and _outlookApplyItemBag.
            call.ValidateProperties("index", "subject", "start", "end", "body", "to", "location", "allDay", "folderPath", "position", "categories", "appointment");
            dynamic outlook = InProcessOffice.ResolveApplication("outlook");
            // When Session is null, falls back to the MAPI namespace, which is Outlook's standard
            // message store namespace.
            dynamic session = outlook.Session ?? outlook.GetNamespace("MAPI");
            if (call.Action == "list")
            {
                dynamic folder = _outlookCalendarFolder(outlook, session, call.GetString("folderPath"));
                string folderLabel = (string)_outlookCalendarLabel(session, folder);
                // call.MaxResults caps how many upcoming items are fetched. The header line
                // reports today's date as the start of the range and echoes that cap.
                dynamic items = _outlookUpcomingAppointments(folder, call.MaxResults);
                var lines = new List<string>
                {
                    "appointments folderPath=" + folderLabel
                    + " " + string.Format("(from {0:yyyy-MM-dd}, max {1})", DateTime.Today, call.MaxResults)
                };
                // Numbers are printed 1-based (#1, #2, …) so they match the index that get, update
                // and positioned create take.
                int lineNo = 0;
                while (lineNo < items.Count)
                {
                    dynamic item = items[lineNo];
                    string subject = Convert.ToString(item.Subject) ?? "";
                    string start = "";
                    string end = "";
                    // Start and End are read inside try blocks. An item whose dates cannot be cast
                    // to DateTime still gets a line, with empty start/end, instead of aborting the
                    // whole listing.
                    try { start = ((DateTime)item.Start).ToString("o"); } catch { }
                    try { end = ((DateTime)item.End).ToString("o"); } catch { }
                    lines.Add(string.Format("#{0} subject={1} start={2} end={3}", lineNo + 1, subject, start, end));
                    lineNo++;
                }
                // The hint line is added only when the folder yielded no upcoming items, so an
                // empty result is never a bare header.
                if (items.Count == 0)
                {
                    lines.Add("(none in range — birthday/contact calendars often hold only old all-day items)");
                }
                return OfficeToolExecutionResult.Ok(string.Join("\n", lines));
            }
            if (call.Action == "get")
            {
                int index = call.RequireInt("index");
                dynamic folder = _outlookCalendarFolder(outlook, session, call.GetString("folderPath"));
                // Fetches at least index items so an index beyond MaxResults is still reachable.
                // For example, index=30 with MaxResults=10 asks the helper for up to 30 items.
                dynamic items = _outlookUpcomingAppointments(folder, Math.Max(index, call.MaxResults));
                // Index must lie in 1..items.Count. With 5 items, index=6 or index=0 throws, and
                // the message points the caller to action=list.
                if (index < 1 || index > items.Count)
                {
                    throw new OfficeToolArgumentException(
                        string.Format("index={0} out of range 1..{1} for upcoming appointments. ", index, items.Count)
                        + "Run outlook_appointment action=list first.");
                }
                dynamic item = items[index - 1];
                string subject = Convert.ToString(item.Subject) ?? "";
                string body = Convert.ToString(item.Body) ?? "";
                string location = "";
                string categories = "";
                // Only Location and Categories are guarded. A failure there leaves an empty
                // string, while Subject, Body, Start and End are read unguarded.
                try { location = Convert.ToString(item.Location) ?? ""; } catch { }
                try { categories = Convert.ToString(item.Categories) ?? ""; } catch { }
                // Dates use the round-trip "o" format, and the body is cut by _shorten with a 2000
                // limit.
                return OfficeToolExecutionResult.Ok(
                    string.Format("index={0}\nsubject={1}\nstart={2:o}\n", index, subject, (DateTime)item.Start)
                    + string.Format("end={0:o}\nlocation={1}\ncategories={2}\n", (DateTime)item.End, location, categories)
                    + "body=" + _shorten(body, 2000)
                );
            }
            if (call.Action == "create")
            {
                string subject = call.RequireString("subject");
                string startStr = call.RequireString("start");
                string endStr = call.RequireString("end");
                DateTime start;
                DateTime end;
                // Both strings go through DateTime.TryParse with the current culture. If either
                // fails, the call throws before any folder lookup or item creation.
                if (!DateTime.TryParse(startStr, out start) || !DateTime.TryParse(endStr, out end))
                {
                    throw new OfficeToolArgumentException("start/end must be parseable datetimes (ISO-local preferred).");
                }
                // Only "before" and "after" switch on relative placement. Any other normalized
                // value keeps the given start and end unchanged.
                string position = PlacementContract.NormalizePosition(call.GetString("position"));
                bool usePosition = position == "before" || position == "after";
                dynamic item;
                if (usePosition)
                {
                    int pinIndex = call.RequireInt("index");
                    dynamic folder = _outlookCalendarFolder(outlook, session, call.GetString("folderPath"));
                    // For placement, at least 50 upcoming items are fetched, whatever MaxResults
                    // is, so the pinned index can go up to that many without extra arguments.
                    dynamic items = _outlookUpcomingAppointments(folder, Math.Max(pinIndex, 50));
                    if (pinIndex < 1 || pinIndex > items.Count)
                    {
                        throw new OfficeToolArgumentException(
                            string.Format("index={0} out of range 1..{1} for upcoming appointments.", pinIndex, items.Count));
                    }
                    dynamic neighbor = items[pinIndex - 1];
                    // The duration from the given start/end is kept and only the times move. Given
                    // 10:00–10:30, position=before a neighbor starting at 14:00 gives 13:30–14:00.
                    // Position=after a neighbor ending at 15:00 gives 15:00–15:30.
                    TimeSpan duration = end - start;
                    if (position == "before")
                    {
                        end = (DateTime)neighbor.Start;
                        start = end - duration;
                    }
                    else
                    {
                        start = (DateTime)neighbor.End;
                        end = start + duration;
                    }
                }
                // Preview returns here, after the dates are parsed and any neighbor lookup is done
                // but before any item exists. The text echoes folderPath only when one was given.
                string folderPath = call.GetString("folderPath");
                if (call.Preview)
                {
                    return OfficeToolExecutionResult.Preview(
                        string.Format("would create appointment subject={0} start={1:o} end={2:o}", subject, start, end)
                        + (folderPath != null ? " folderPath=" + folderPath : ""));
                }
                // With a folderPath, the item is added to that folder's Items. Otherwise
                // CreateItem creates it in the default calendar. In both calls, 1 is Outlook's
                // appointment item type.
                if (!string.IsNullOrWhiteSpace(folderPath))
                {
                    dynamic folder = _outlookCalendarFolder(outlook, session, folderPath);
                    item = folder.Items.Add(1);
                }
                else
                {
                    item = outlook.CreateItem(1);
                }
                item.Subject = subject;
                item.Start = start;
                item.End = end;
                // allDay is applied only when present and true. An explicit false leaves the new
                // item's default.
                if (call.TryGetBool("allDay", out bool allDay) && allDay)
                {
                    item.AllDayEvent = true;
                }
                string body = call.GetString("body");
                if (!string.IsNullOrWhiteSpace(body))
                {
                    item.Body = body;
                }
                string location = call.GetString("location");
                if (!string.IsNullOrWhiteSpace(location))
                {
                    item.Location = location;
                }
                string categories = call.GetString("categories");
                if (!string.IsNullOrWhiteSpace(categories))
                {
                    item.Categories = categories;
                }
                string to = call.GetString("to");
                if (!string.IsNullOrWhiteSpace(to))
                {
                    // A non-empty "to" turns the appointment into a meeting (MeetingStatus 1).
                    // Names are split on ';' or ',' with empty entries dropped and each trimmed,
                    // and a ResolveAll failure is ignored so unresolved names don't stop the save.
                    item.MeetingStatus = 1;
                    string[] names = to.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string name in names)
                    {
                        item.Recipients.Add(name.Trim());
                    }
                    try { item.Recipients.ResolveAll(); } catch { }
                }
                // The extra "appointment" bag is applied after the named fields and before Save,
                // so its values are written last.
                _outlookApplyItemBag(item, call, "appointment", requireUnsent: false);
                item.Save();
                // Display(false) opens the item without blocking. Its failure is swallowed because
                // the item is already saved.
                try { item.Display(false); } catch { }
                return OfficeToolExecutionResult.Ok(
                    string.Format("appointmentCreated subject={0} start={1:o} end={2:o}", subject, start, end)
                    + (folderPath != null ? " folderPath=" + folderPath : " folderPath=default"));
            }
            // Update locates its target the same way get does, so an index from list refers to the
            // same item as long as the calendar hasn't changed.
            int index2 = call.RequireInt("index");
            dynamic folder2 = _outlookCalendarFolder(outlook, session, call.GetString("folderPath"));
            dynamic items2 = _outlookUpcomingAppointments(folder2, Math.Max(index2, call.MaxResults));
            if (index2 < 1 || index2 > items2.Count)
            {
                throw new OfficeToolArgumentException(
                    string.Format("index={0} out of range 1..{1} for upcoming appointments.", index2, items2.Count));
            }
            // The item is passed through _outlookWritableAppointment, and all later writes and the
            // Save go to the object it returns.
            dynamic target = _outlookWritableAppointment(items2[index2 - 1]);
            // Collects a description of each requested change. Fields are validated and described
            // here first, and written only after the preview check.
            var changes = new List<string>();
            string newSubject = call.GetString("subject");
            if (!string.IsNullOrWhiteSpace(newSubject))
            {
                changes.Add("subject=" + newSubject);
            }
            string newStart = call.GetString("start");
            if (!string.IsNullOrWhiteSpace(newStart))
            {
                // Only checks that the value parses; the value is parsed again when it is written.
                if (!DateTime.TryParse(newStart, out _)) throw new OfficeToolArgumentException("start must be a parseable datetime (ISO-local preferred).");
                changes.Add("start=" + newStart);
            }
            string newEnd = call.GetString("end");
            if (!string.IsNullOrWhiteSpace(newEnd))
            {
                if (!DateTime.TryParse(newEnd, out _)) throw new OfficeToolArgumentException("end must be a parseable datetime (ISO-local preferred).");
                changes.Add("end=" + newEnd);
            }
            string newBody = call.GetString("body");
            if (!string.IsNullOrWhiteSpace(newBody))
            {
                // The body is logged only as the word "body", without its text, to keep the result
                // short.
                changes.Add("body");
            }
            string newLocation = call.GetString("location");
            if (!string.IsNullOrWhiteSpace(newLocation))
            {
                changes.Add("location=" + newLocation);
            }
            string newCategories = call.GetString("categories");
            if (!string.IsNullOrWhiteSpace(newCategories))
            {
                changes.Add("categories=" + newCategories);
            }
            // Unlike create, an explicit allDay=false counts as a change here and is written as
            // false.
            if (call.TryGetBool("allDay", out bool newAllDay))
            {
                changes.Add(string.Format("allDay={0}", newAllDay));
            }
            // The bag is read here so it counts toward "something to change". With no named fields
            // and an empty bag, the call throws instead of saving an unchanged item.
            var bag = OfficePropertyBag.Read(call, "appointment", "appointment");
            if (changes.Count == 0 && bag.Count == 0)
            {
                throw new OfficeToolArgumentException(
                    "action=update needs at least one field (subject, start, end, body, location, allDay, categories) "
                    + "or appointment={…}.");
            }
            // Preview returns before any write. Start and end are echoed as raw strings; they
            // were checked to parse above.
            if (call.Preview)
            {
                changes.AddRange(OfficePropertyBag.PreviewLines(bag, "appointment"));
                return OfficeToolExecutionResult.Preview(
                    string.Format("would update appointment #{0}: {1}", index2, string.Join(", ", changes)));
            }
            // Empty or whitespace fields are skipped, so update can replace a subject, body,
            // location or categories but never clear one to empty.
            if (!string.IsNullOrWhiteSpace(newSubject))
            {
                target.Subject = newSubject;
            }
            if (!string.IsNullOrWhiteSpace(newStart))
            {
                DateTime parsed;
                // Already checked above, so this parse succeeds for the same string under the same
                // culture.
                if (DateTime.TryParse(newStart, out parsed))
                {
                    target.Start = parsed;
                }
            }
            if (!string.IsNullOrWhiteSpace(newEnd))
            {
                DateTime parsed;
                if (DateTime.TryParse(newEnd, out parsed))
                {
                    target.End = parsed;
                }
            }
            if (!string.IsNullOrWhiteSpace(newBody))
            {
                target.Body = newBody;
            }
            if (!string.IsNullOrWhiteSpace(newLocation))
            {
                target.Location = newLocation;
            }
            if (!string.IsNullOrWhiteSpace(newCategories))
            {
                target.Categories = newCategories;
            }
            if (call.TryGetBool("allDay", out bool applyAllDay))
            {
                target.AllDayEvent = applyAllDay;
            }
            // The bag's changes are applied after the named fields, and the lines it returns are
            // appended to the summary before Save persists everything.
            changes.AddRange(_outlookApplyItemBag(target, call, "appointment", requireUnsent: false));
            target.Save();
            return OfficeToolExecutionResult.Ok(
                string.Format("appointmentUpdated #{0} {1}", index2, string.Join(", ", changes)));
        }
    }
}
