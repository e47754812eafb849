/*
 * Tests the update-check helpers on plain inputs: release text parsed from readme content, version
 * pairs compared, and the last-check time written to and read from a state file in a throwaway
 * temp folder.
 */
using System.IO;
using MelnoRia.Core.Api;
using Xunit;

namespace MelnoRia.Tests;

public sealed class DistUpdateCheckerTests
{
    [Fact]
    public void Readme_gives_the_first_three_part_release()
    {
        // The first matching line wins, so the later 9.0.0 is ignored. A two-part version such as
        // 2.1 is refused.
        Assert.True(DistUpdateChecker.TryParseCurrentRelease("# Dist\nAktuelles Release: 2.10.0\nAktuelles Release: 9.0.0", out var v));
        Assert.Equal("2.10.0", v);
        Assert.False(DistUpdateChecker.TryParseCurrentRelease("Aktuelles Release: 2.1", out _));
    }

    [Theory]
    [InlineData("2.9.0", "2.10.0", true)]
    [InlineData("2.4.0", "2.3.1", false)]
    [InlineData("2.4.0", "2.4.0", false)]
    [InlineData("2.3.1", "3.0.0", false)]
    public void Update_is_offered_only_for_a_newer_release_of_the_same_major(string local, string remote, bool offer) =>
        Assert.Equal(offer, DistUpdateChecker.ShouldOffer(local, remote));

    [Fact]
    public void Last_check_round_trips_through_the_state_file()
    {
        var dir = Path.Combine(Path.GetTempPath(), "melnoria-dist-" + Guid.NewGuid().ToString("N"));
        Assert.Null(DistUpdateChecker.LoadLastCheckUtc(dir));
        // DateTimeOffset equality compares the instant, so this +02:00 value still reads back
        // equal if it is stored as UTC.
        var when = new DateTimeOffset(2025, 3, 4, 10, 20, 30, TimeSpan.FromHours(2));
        DistUpdateChecker.SaveLastCheckUtc(dir, when);
        Assert.Equal(when, DistUpdateChecker.LoadLastCheckUtc(dir));
        // A state file that parses but lacks the time throws. Only a missing file gives null.
        File.WriteAllText(DistUpdateChecker.StatePath(dir), "{}");
        Assert.Throws<InvalidOperationException>(() => DistUpdateChecker.LoadLastCheckUtc(dir));
        Directory.Delete(dir, true);
    }
}
