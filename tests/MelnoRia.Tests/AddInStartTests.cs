/*
 * Starts an Office host process per test through StandIn.Office and drives it by lines sent with
 * Send. JSON lines speak as the pane's page, and colon commands such as :toggle, :pressed and
 * :quit act for the user. Replies come back as JSON through Next, which matches a message type,
 * and NextLine, which matches a predicate. The Log and the files under the data home are only
 * inspected after WaitForExit or disposal, when the host has finished writing them.
 */
using System.IO;
using Xunit;

namespace MelnoRia.Tests;

/// <summary>
/// A1-A3 and P5: the add-in loaded by the Office stand-in as Office loads it (connect class by ProgId, ribbon XML,
/// task pane factory), driven through what a user does: the pane's page, the ribbon button, closing Office.
/// </summary>
public sealed class AddInStartTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own data home. The toggle
    /// test uses this one folder for both of its Office runs, which is what lets the pane choice
    /// carry over.
    /// </summary>
    private readonly string _dataHome = StandIn.NewDataHome();

    [Theory]
    [InlineData("word", "word: Document1")]
    [InlineData("outlook", "outlook: Project kickoff")]
    public void Connect_opens_a_bound_pane_that_reports_the_open_document(string host, string hostInfo)
    {
        using var office = StandIn.Office(host, _dataHome);

        // host.info comes before ui.ready is sent. After ui.ready, the test expects auth.state and
        // then office.status.
        Assert.Equal(host, office.Next("host.info").GetProperty("host").GetString());
        office.Send("{\"type\":\"ui.ready\"}");
        Assert.Equal("signedOut", office.Next("auth.state").GetProperty("state").GetString());
        var status = office.Next("office.status");
        Assert.Equal(hostInfo, status.GetProperty("hostInfo").GetString());
        // The flag name is built from the host, for example wordAvailable or outlookAvailable.
        Assert.True(status.GetProperty(host + "Available").GetBoolean());
        office.Send(":quit");
        office.WaitForExit();
        Assert.Contains("pane created MelnoRia.TaskPaneControl panes=1", office.Log);
        // Single() fails the test unless exactly one file exists in the logs folder under the data
        // home.
        Assert.Contains("BindHostSurface", File.ReadAllText(Directory.GetFiles(Path.Combine(_dataHome, "RalvaLix", "MelnoRia", "logs")).Single()));
    }

    [Fact]
    public void Toggle_hides_the_pane_and_the_choice_survives_a_restart()
    {
        using (var office = StandIn.Office("excel", _dataHome))
        {
            office.Next("host.info");
            office.Send(":toggle");
            office.Send(":pressed");
            // Right after one :toggle, the button reports not pressed, which means the pane was
            // hidden.
            Assert.False(office.NextLine(l => l.StartsWith("{\"pressed\"")).GetProperty("pressed").GetBoolean());
            office.Send(":quit");
            office.WaitForExit();
        }

        using (var office = StandIn.Office("excel", _dataHome))
        {
            // This is the second run on the same data home. The button already starts unpressed,
            // so the hidden choice was kept.
            office.Send(":pressed");
            Assert.False(office.NextLine(l => l.StartsWith("{\"pressed\"")).GetProperty("pressed").GetBoolean());
            office.Send(":toggle");
            // Toggling back shows the pane, and its page then sends host.info again.
            Assert.Equal("excel", office.Next("host.info").GetProperty("host").GetString());
            office.Send(":pressed");
            Assert.True(office.NextLine(l => l.StartsWith("{\"pressed\"")).GetProperty("pressed").GetBoolean());
        }
    }

    [Fact]
    public void Shutdown_removes_the_panes()
    {
        using var office = StandIn.Office("powerpoint", _dataHome);
        office.Next("host.info");
        office.Send(":quit");
        office.WaitForExit();
        // This log line, read after exit, shows that shutdown left no pane behind.
        Assert.Contains("panes left=0", office.Log);
    }
}
