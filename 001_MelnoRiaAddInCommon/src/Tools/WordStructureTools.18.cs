/*
 * Builds effect records for list formatting by pairing each quote with its before-state and an
 * after-state, either one shared string or a label read back from the matching range.
 */
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        /// <summary>
        /// An empty label from WordTargets becomes "no list", so the after-state is never blank.
        /// </summary>
        static string _listState(dynamic range)
        {
            var label = (string)WordTargets.ListLabel(range);
            return label.Length > 0 ? label : "no list";
        }

        static List<WriteEcho.Effect> _listEffects(
            List<string> quotes, List<string> before, string afterAll)
        {
            var effects = new List<WriteEcho.Effect>();
            // The count of quotes drives the loop, so before must hold at least as many entries,
            // matched by index.
            for (int i = 0; i < quotes.Count; i++)
                effects.Add(new WriteEcho.Effect(
                    quotes[i], before[i], afterAll, false));
            return effects;
        }

        static List<WriteEcho.Effect> _listEffects(
            List<string> quotes, List<string> before, List<dynamic> ranges)
        {
            var effects = new List<WriteEcho.Effect>();
            for (int i = 0; i < quotes.Count; i++)
                effects.Add(new WriteEcho.Effect(
                    quotes[i], before[i], _listState(ranges[i])));
            return effects;
        }
    }
}
