using System;
using System.Collections.Generic;
using System.Linq;

namespace OfficeHost
{
    /// <summary>An appointment; GetRecurrencePattern makes it recurring (the master). Its occurrences are copies made
    /// from the master when listed; a saved occurrence is kept by the pattern as an exception.</summary>
    public sealed class OutlookAppointmentItem : OutlookItem
    {
        private bool _exception;

        /// <summary>olAppointment.</summary>
        public override int Class => 26;

        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public string Location { get; set; } = "";

        public bool AllDayEvent { get; set; }

        /// <summary>olNonMeeting 0, olMeeting 1.</summary>
        public int MeetingStatus { get; set; }

        public OutlookRecipients Recipients { get; } = new OutlookRecipients();

        /// <summary>olApptNotRecurring 0, olApptMaster 1, olApptOccurrence 2, olApptException 3.</summary>
        public int RecurrenceState => Master != null ? (_exception ? 3 : 2) : Pattern != null ? 1 : 0;

        internal OutlookRecurrencePattern Pattern { get; private set; }

        internal OutlookAppointmentItem Master { get; set; }

        internal DateTime OriginalStart { get; set; }

        public OutlookRecurrencePattern GetRecurrencePattern() =>
            Master != null ? Master.Pattern : Pattern ?? (Pattern = new OutlookRecurrencePattern(this));

        public override void Save()
        {
            if (Master == null)
            {
                base.Save();
                return;
            }
            _exception = true;
            Master.Pattern.Exceptions[OriginalStart] = this;
        }
    }

    /// <summary>Every Interval days (olRecursDaily 0), weeks (olRecursWeekly 1, on the start's weekday), months
    /// (olRecursMonthly 2) or years (olRecursYearly 5) from the master's start, for Occurrences times or up to
    /// PatternEndDate; an open-ended pattern is expanded to at most 1000 occurrences here.</summary>
    public sealed class OutlookRecurrencePattern
    {
        private readonly OutlookAppointmentItem _master;

        internal OutlookRecurrencePattern(OutlookAppointmentItem master)
        {
            _master = master;
        }

        internal Dictionary<DateTime, OutlookAppointmentItem> Exceptions { get; } = new Dictionary<DateTime, OutlookAppointmentItem>();

        public int RecurrenceType { get; set; }

        public int Interval { get; set; } = 1;

        public int Occurrences { get; set; }

        public DateTime PatternEndDate { get; set; } = DateTime.MaxValue;

        /// <summary>The occurrence starting then: its exception if one was saved, otherwise a fresh copy.</summary>
        public OutlookAppointmentItem GetOccurrence(DateTime start) =>
            Exceptions.Values.FirstOrDefault(e => e.Start == start)
            ?? Expand().FirstOrDefault(o => o.Start == start)
            ?? throw new ArgumentException("The recurring appointment has no occurrence at " + start + ".");

        internal IEnumerable<OutlookAppointmentItem> Expand()
        {
            var first = _master.Start;
            var length = _master.End - _master.Start;
            for (int n = 0; n < (Occurrences > 0 ? Occurrences : 1000); n++)
            {
                int step = n * Interval;
                var start = RecurrenceType == 0 ? first.AddDays(step) : RecurrenceType == 1 ? first.AddDays(7 * step)
                    : RecurrenceType == 2 ? first.AddMonths(step) : RecurrenceType == 5 ? first.AddYears(step)
                    : throw new ArgumentException("recurrence type " + RecurrenceType + " is not in this stand-in");
                if (start.Date > PatternEndDate.Date)
                    yield break;
                yield return Exceptions.TryGetValue(start, out var exception) ? exception : new OutlookAppointmentItem
                {
                    Master = _master, OriginalStart = start, Parent = _master.Parent, EntryID = _master.EntryID,
                    Subject = _master.Subject, Body = _master.Body, Location = _master.Location, Categories = _master.Categories,
                    AllDayEvent = _master.AllDayEvent, Start = start, End = start + length,
                };
            }
        }
    }

    public sealed class OutlookRecipients : OutlookList<OutlookRecipient>
    {
        public OutlookRecipient Add(string name) => Add(new OutlookRecipient { Name = name });

        /// <summary>There is no address book here: names stay as typed.</summary>
        public void ResolveAll()
        {
        }
    }

    public sealed class OutlookRecipient
    {
        public string Name { get; set; } = "";
    }

    public sealed class OutlookTaskItem : OutlookItem
    {
        /// <summary>olTask.</summary>
        public override int Class => 48;

        /// <summary>Outlook's "none" date until a due date is set.</summary>
        public DateTime DueDate { get; set; } = new DateTime(4501, 1, 1);

        /// <summary>olTaskNotStarted 0, InProgress 1, Complete 2, Deferred 3, Waiting 4.</summary>
        public int Status { get; set; }
    }
}
