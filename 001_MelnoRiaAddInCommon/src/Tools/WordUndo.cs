using System;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>Groups one Word write into a single entry on Word's undo list.</summary>
    internal static class WordUndo
    {
        /// <summary>
        /// Runs the action inside Application.UndoRecord's custom record named label, so one Undo
        /// takes back the whole write, and returns the action's result. Where UndoRecord is not
        /// there (Word before 2010, another object model) the action runs ungrouped.
        /// </summary>
        public static OfficeToolExecutionResult Run(object app, string label, Func<OfficeToolExecutionResult> action)
        {
            dynamic record = null;
            try
            {
                record = ((dynamic)app).UndoRecord;
                record.StartCustomRecord(label);
            }
            catch
            {
                record = null;
            }
            try
            {
                return action();
            }
            finally
            {
                // Ended even when the action throws, so Word is never left recording.
                if (record != null)
                {
                    try { record.EndCustomRecord(); } catch { }
                }
            }
        }
    }
}
