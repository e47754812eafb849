/*
 * Reads upcoming Outlook appointments through late-bound COM calls. It also maps a recurring
 * instance to an occurrence object. The first helper collects items starting from today onward, up
 * to a limit; the second returns the item unchanged unless its recurrence state is 2 or 3.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Web.WebView2.WinForms;
using System.Runtime.CompilerServices;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static List<object> _outlookUpcomingAppointments(dynamic calFolder, int max)
        {
            dynamic items = calFolder.Items;
            // Sorting by Start comes before IncludeRecurrences and Restrict, so the restricted set
            // includes expanded recurring instances.
            items.Sort("[Start]");
            items.IncludeRecurrences = true;
            DateTime windowStart = DateTime.Today;
            string restrictFilter = "[Start] >= '" + windowStart.ToString("g") + "'";
            dynamic restricted = items.Restrict(restrictFilter);
            List<object> results = new List<object>();
            int iterInner = 0;
            // Caps how many items are visited, since expanded recurrences may not end; max 5 gives
            // Math.Max(100, 200) = 200.
            int maxIter = Math.Max(max * 20, 200);

            dynamic first = restricted.GetFirst();
            while (first != null && iterInner < maxIter && results.Count < max)
            {
                iterInner++;
                try
                {
                    DateTime start = (DateTime)first.Start;
                    // The filter compares a formatted string, so the start time is rechecked as a
                    // DateTime.
                    if (start >= windowStart)
                        results.Add(first);
                }
                catch { /* skip bad items */ }
                first = restricted.GetNext();
            }
            return results;
        }

        private static dynamic _outlookWritableAppointment(dynamic item)
        {
            int recurState;
            // If the state cannot be read, the item is returned as is.
            try { recurState = Convert.ToInt32(item.RecurrenceState); }
            catch { return item; }
            if (recurState != 2 && recurState != 3)
                return item;

            DateTime instanceStart = (DateTime)item.Start;
            dynamic rp = item.GetRecurrencePattern();
            return rp.GetOccurrence(instanceStart);
        }
    }
}
