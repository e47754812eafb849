/*
 * Calls the static decision helpers with fixed inputs and no Office process or window, so each
 * rule's edges can be pinned one row or assertion at a time. The edges covered are case, blanks,
 * null, attempt counts and folder names.
 */
using System.IO;
using MelnoRia.AddIn.Common;
using Xunit;

namespace MelnoRia.Tests;

/// <summary>
/// The decisions behind the Windows-only pieces (Excel focus hooks, the WebView2 start) and the tenant switcher: the
/// hooks can't load here, their rules are checked directly.
/// </summary>
public sealed class DecisionTests
{
    /// <summary>
    /// Focus is taken back only when all three hold: the pane holds focus, the click is outside it,
    /// and the class is exactly EXCEL7. Lowercase excel7 and null count as no match.
    /// </summary>
    [Theory]
    [InlineData(true, false, "EXCEL7", true)]
    [InlineData(false, false, "EXCEL7", false)]
    [InlineData(true, true, "EXCEL7", false)]
    [InlineData(true, false, "excel7", false)]
    [InlineData(true, false, null, false)]
    public void Only_a_grid_click_outside_the_focused_pane_takes_focus_back(bool paneHoldsFocus, bool insidePane, string? windowClass, bool expected) =>
        Assert.Equal(expected, ExcelFocusDecision.ShouldTakeFocusFromPane(paneHoldsFocus, insidePane, windowClass));

    [Fact]
    public void WebView2_gets_a_folder_per_process_retries_only_invalid_state_and_cleans_only_dead_pid_folders()
    {
        // The folder is the base joined with fixed folder names, with the process id as the last
        // part. A blank base throws instead of building a path.
        Assert.Equal(Path.Combine("/data", "MelnoRia", "WebView2", "4321"), WebView2InitDecision.UserDataFolder("/data", 4321));
        Assert.Throws<ArgumentException>(() => WebView2InitDecision.UserDataFolder(" ", 1));

        const int invalidState = unchecked((int)0x8007139F);
        // Attempts count from 1. With the code named invalidState, attempts 1 and 2 retry and
        // attempt 3 does not. The other code shown never retries, and attempt 0 is out of range.
        Assert.Equal(new[] { true, true, false }, new[] { 1, 2, 3 }.Select(a => WebView2InitDecision.ShouldRetryEnsure(a, invalidState)));
        Assert.False(WebView2InitDecision.ShouldRetryEnsure(1, unchecked((int)0x80004005)));
        Assert.Throws<ArgumentOutOfRangeException>(() => WebView2InitDecision.ShouldRetryEnsure(0, invalidState));

        var running = new HashSet<int> { 100 };
        // 4321 is numeric and not in the running set, so it is an orphan. The running 100 and the
        // signed, padded, hex, zero and non-numeric names are all left alone.
        Assert.True(WebView2InitDecision.IsOrphanProcessFolder("4321", running));
        Assert.All(new[] { "100", "+12", " 12", "0x1F", "0", "cache" }, name => Assert.False(WebView2InitDecision.IsOrphanProcessFolder(name, running), name));
    }

    [Fact]
    public void Tenant_switch_needs_a_settled_session_and_another_instance()
    {
        // The picker may open only from the exact state signedIn; SignedIn with a capital S is
        // refused.
        Assert.True(TenantSwitchDecision.MayOpenPicker("signedIn"));
        Assert.False(TenantSwitchDecision.MayOpenPicker("selectingInstance"));
        Assert.False(TenantSwitchDecision.MayOpenPicker("SignedIn"));

        // A switch needs at least one instance other than the current one.
        Assert.True(TenantSwitchDecision.HasAlternative(new[] { "i-1", "i-2" }, "i-1"));
        Assert.False(TenantSwitchDecision.HasAlternative(new[] { "i-1" }, "i-1"));

        // Cancel keeps the session only while an instance is being selected and the current id is
        // not blank.
        Assert.True(TenantSwitchDecision.CancelKeepsSession("selectingInstance", "i-1"));
        Assert.False(TenantSwitchDecision.CancelKeepsSession("selectingInstance", " "));
        Assert.False(TenantSwitchDecision.CancelKeepsSession("signedIn", "i-1"));

        // Ids are compared case-sensitively, so i-1 and I-1 need a reset. A null previous id never
        // does.
        Assert.True(TenantSwitchDecision.RequiresSessionReset("i-1", "I-1"));
        Assert.False(TenantSwitchDecision.RequiresSessionReset("i-1", "i-1"));
        Assert.False(TenantSwitchDecision.RequiresSessionReset(null, "i-1"));
    }
}
