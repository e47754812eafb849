/*
 * Turns a placement (start, end, or before or after a 1-based "index") into a 1-based slide
 * position in the presentation.
 */
using System;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static int _powerpointSequenceIndex(dynamic pres, OfficeToolCall call, string position, bool forCreate, int movingFrom = 0)
        {
            int count = (int)pres.Slides.Count;
            if (position == "start") return 1;
            // Creating at "end" targets one past the last slide, e.g. 5 slides gives 6.
            if (position == "end") return forCreate ? count + 1 : count;
            int idx = call.RequireInt("index");
            if (idx < 1 || idx > count) throw new OfficeToolArgumentException($"index={idx} out of range 1..{count}.");
            if (position == "before") return idx;
            // When not creating, the result is capped at count, so "after" 5 of 5 stays 5.
            if (position == "after") return forCreate ? idx + 1 : Math.Min(count, idx + 1);
            throw new OfficeToolArgumentException($"position='{position}' is not valid for slide sequence place.");
        }
    }
}
