/*
 * Produces the ordered Equal, Delete and Insert line operations that turn one text into another,
 * using a longest-common-subsequence table over lines split by SplitLines.
 */
namespace MelnoRia.Core.Diff;

/// <summary>
/// Line-level diff (LCS) for working iterations — no external difflib dependency.
/// </summary>
public static class TextDiff
{
    public enum OpKind { Equal, Delete, Insert }

    public sealed record Op(OpKind Kind, string Text);

    public static IReadOnlyList<Op> DiffLines(string original, string revised)
    {
        var a = SplitLines(original);
        var b = SplitLines(revised);
        var n = a.Length;
        var m = b.Length;
        // common[i, j] holds the LCS length of a[i..] and b[j..]. The extra zero row and column
        // let the backward fill read i+1 and j+1 safely. Memory grows with n times m.
        var common = new int[n + 1, m + 1];
        for (var i = n - 1; i >= 0; i--)
        {
            for (var j = m - 1; j >= 0; j--)
            {
                common[i, j] = a[i] == b[j]
                    ? common[i + 1, j + 1] + 1
                    : Math.Max(common[i + 1, j], common[i, j + 1]);
            }
        }

        var ops = new List<Op>();
        var x = 0;
        var y = 0;
        while (x < n && y < m)
        {
            if (a[x] == b[y])
            {
                ops.Add(new Op(OpKind.Equal, a[x]));
                x++;
                y++;
            }
            else if (common[x + 1, y] >= common[x, y + 1])
            {
                ops.Add(new Op(OpKind.Delete, a[x]));
                x++;
            }
            else
            {
                ops.Add(new Op(OpKind.Insert, b[y]));
                y++;
            }
        }

        while (x < n)
            ops.Add(new Op(OpKind.Delete, a[x++]));
        while (y < m)
            ops.Add(new Op(OpKind.Insert, b[y++]));
        return ops;
    }

    public static string[] SplitLines(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return Array.Empty<string>();
        // CRLF and a lone CR both become LF. A trailing newline leaves a final empty element, so
        // "a\n" gives ["a", ""].
        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        return normalized.Split('\n');
    }
}
