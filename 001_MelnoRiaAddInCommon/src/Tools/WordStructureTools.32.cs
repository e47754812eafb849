using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        private static OfficeToolExecutionResult _insertEach(OfficeToolCall call, List<object> ranges, string headline, string what, bool preview, Action<object> insert)
        {
            var effects = new List<WriteEcho.Effect>();
            // from the end of the document backwards, so each insert does not move the next position
            for (var i = ranges.Count - 1; i >= 0; i--)
            {
                dynamic range = ranges[i];
                var pointText = (string)WordTargets.PlaceLabel(call, WordTargets.ReadText(range));
                // In preview nothing is inserted, yet the same effect is recorded, so preview and
                // real reports describe identical placements.
                if (!preview) insert(range);
                effects.Add(WriteEcho.Effect.Insertion(pointText, what));
            }
            // The loop collected effects last-to-first; reversing restores document order so the
            // report lists placements as they appear in the text.
            effects.Reverse();
            return preview
                ? OfficeToolExecutionResult.Preview(WriteEcho.Report(headline, effects, true))
                : OfficeToolExecutionResult.Ok(WriteEcho.Report(headline, effects, false));
        }

        // Fields of the document that the revision map does not cover; with needles given,
        // only those whose field code contains one of them (case-insensitive)
        private static List<object> _fieldsMatching(dynamic doc, params string[] needles)
        {
            dynamic map = WordRevisionMap.Read(doc);
            var found = new List<object>();
            foreach (dynamic field in doc.Fields)
            {
                if (map.Covers(field.Result)) continue;
                // With no needles every uncovered field is kept.
                if (needles.Length == 0)
                {
                    found.Add(field);
                    continue;
                }
                // A null field code becomes empty, so the search below simply finds no match
                // instead of failing.
                var code = (string)Convert.ToString(field.Code.Text) ?? "";
                foreach (var needle in needles)
                    if (code.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        found.Add(field);
                        // One matching needle is enough; breaking keeps a field from being added
                        // once per needle.
                        break;
                    }
            }
            return found;
        }

        private static string _fieldCode(dynamic field) => (Convert.ToString(field.Code.Text) ?? "").Trim();
    }
}
