/*
 * Extracts the numeric count from a "changed=" line in multi-line response text.
 */
using System;
using System.Text.Json;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        // Reads changed=N from the response data (returns 0 when no count is present).
        private static int _parseChangedCount(string data)
        {
            foreach (var line in data.Split('\n'))
            {
                if (line.StartsWith("changed=", StringComparison.Ordinal))
                {
                    var rest = line.Substring("changed=".Length);
                    // For "changed=12 rows", rest is "12 rows" and sp is 2, so "12" is parsed.
                    var sp = rest.IndexOf(' ');
                    // A value that fails to parse is skipped, and the search continues with later
                    // lines.
                    if (int.TryParse(sp < 0 ? rest : rest.Substring(0, sp), out var n)) return n;
                }
            }
            return 0;
        }
    }
}
