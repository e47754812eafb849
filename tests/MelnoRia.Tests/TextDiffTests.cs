/*
 * Tests TextDiff through Show, which writes each operation as =, - or + followed by its line text,
 * joined by spaces. The cases cover \r\n, \n and \r as line breaks, two empty inputs giving no
 * operations, and a trailing newline adding a final empty line.
 */
using MelnoRia.Core.Diff;
using Xunit;
using static MelnoRia.Core.Diff.TextDiff.OpKind;

namespace MelnoRia.Tests;

public sealed class TextDiffTests
{
    private static string Show(string a, string b) =>
        string.Join(" ", TextDiff.DiffLines(a, b).Select(o => (o.Kind == Equal ? "=" : o.Kind == Delete ? "-" : "+") + o.Text));

    [Fact]
    public void Diff_keeps_the_common_lines_and_marks_the_rest()
    {
        // Both inputs split into three lines, a,b,c and a,x,c, so only the middle lines differ.
        Assert.Equal("=a -b +x =c", Show("a\r\nb\nc", "a\nx\rc"));
        Assert.Equal("-a -b =c +d +e", Show("a\nb\nc", "c\nd\ne"));
        Assert.Equal("", Show("", ""));
    }

    [Fact]
    public void Trailing_newline_gives_a_last_empty_line()
    {
        Assert.Equal(new[] { "a", "" }, TextDiff.SplitLines("a\n"));
        Assert.Equal("=a +", Show("a", "a\n"));
    }
}
