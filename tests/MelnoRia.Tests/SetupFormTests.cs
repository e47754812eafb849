/*
 * Drives SetupForm as a user would: it shows the form, finds controls by the start of their text,
 * picks an environment and accepts the licence, then presses install. Each test puts its own
 * msiexec first on PATH, either a script from the repository or one written into the temp folder.
 * XDG_DATA_HOME is moved into the temp folder so env.txt lands there. ClickClosingBoxes records
 * and closes every box a click opens, and Dispose restores PATH and XDG_DATA_HOME and deletes the
 * folder.
 */
using System.IO;
using System.Windows.Forms;
using MelnoRia.Setup;
using Xunit;

namespace MelnoRia.Tests;

/// <summary>
/// S1: the setup dialog driven as a user would, with msiexec replaced on PATH and the per-user folder
/// (Mono: $XDG_DATA_HOME, else ~/.local/share) pointed at a temp dir. Mono reads HOME once per process,
/// so XDG_DATA_HOME is what moves env.txt here.
/// </summary>
public sealed class SetupFormTests : IDisposable
{
    /// <summary>
    /// A unique folder per test instance keeps one test's env.txt and scripts apart from another's.
    /// </summary>
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "melnoria-setup-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Read during field initialisation, before the constructor changes anything, so Dispose can
    /// put the original values back.
    /// </summary>
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public SetupFormTests()
    {
        Directory.CreateDirectory(_temp);
        // Set before any form exists, so setup writes env.txt under this temp folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_temp, ".local", "share"));
    }

    private string EnvFile => Path.Combine(_temp, ".local", "share", "RalvaLix", "MelnoRia", "env.txt");

    [Fact]
    public void Install_with_licence_writes_env_after_msiexec()
    {
        PutFirstOnPath(Path.Combine(StandIn.RepoRoot(), "stubs", "msiexec"));
        using var form = new SetupForm();
        form.Show();
        var install = Find<Button>(form, "Installieren");
        // Before any choice is made, the install button is disabled.
        Assert.False(install.Enabled);

        Find<RadioButton>(form, "dev").PerformClick();
        Find<CheckBox>(form, "Ich akzeptiere").Checked = true;
        var boxes = ClickClosingBoxes(install);

        Assert.Equal(new[] { "Installation erfolgreich" }, boxes);
        // env.txt holds only the chosen environment name, dev here.
        Assert.Equal("dev", File.ReadAllText(EnvFile));
    }

    [Fact]
    public void Failed_msiexec_shows_error_keeps_env_and_gives_controls_back()
    {
        var bin = Path.Combine(_temp, "bin");
        Directory.CreateDirectory(bin);
        var args = Path.Combine(_temp, "args.txt");
        // This msiexec.exe is a shell script that writes each argument on its own line to args.txt
        // and exits with 3, a failing exit code.
        File.WriteAllText(Path.Combine(bin, "msiexec.exe"), $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{args}'\nexit 3\n");
        // Waiting for chmod ensures the script is executable before PATH points at it.
        System.Diagnostics.Process.Start("chmod", $"+x \"{bin}/msiexec.exe\"").WaitForExit();
        PutFirstOnPath(bin);
        Directory.CreateDirectory(Path.GetDirectoryName(EnvFile)!);
        // Pre-filled with main, so the test can show that a failed install leaves env.txt
        // unchanged.
        File.WriteAllText(EnvFile, "main");
        using var form = new SetupForm();
        form.Show();

        Find<RadioButton>(form, "int").PerformClick();
        Find<CheckBox>(form, "Ich akzeptiere").Checked = true;
        var boxes = ClickClosingBoxes(Find<Button>(form, "Installieren"));

        Assert.Equal(new[] { "Installation fehlgeschlagen" }, boxes);
        var msi = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MelnoRia.msi");
        // Setup runs the msi next to the test binaries with /i, passes the chosen environment as
        // GARVARIO_ENV, and asks for a basic UI with /qb+.
        Assert.Equal(new[] { "/i", msi, "GARVARIO_ENV=int", "/qb+" }, File.ReadAllLines(args));
        Assert.Equal("main", File.ReadAllText(EnvFile));
        // Every control of the form is enabled again after the failure; the control's text becomes
        // the message for any that isn't.
        Assert.All(form.Controls.Cast<Control>(), c => Assert.True(c.Enabled, c.Text));
    }

    [Fact]
    public void Licence_link_shows_the_licence_text()
    {
        using var form = new SetupForm();
        form.Show();
        var link = Find<LinkLabel>(form, "Lizenz anzeigen");
        var licence = "";
        // OnLinkClicked is protected, so reflection reaches it to raise the click for the first
        // link without a mouse.
        var onClick = typeof(LinkLabel).GetMethod("OnLinkClicked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;

        // The seen callback reads the licence text from the box's single TextBox before the timer
        // closes it.
        var boxes = ClickClosingBoxes(link, () => onClick.Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) }),
            box => licence = box.Controls.OfType<TextBox>().Single().Text);

        Assert.Equal(new[] { "MelnoRia — Lizenz" }, boxes);
        Assert.StartsWith("MelnoRia — Endbenutzer-Lizenzvereinbarung", licence);
    }

    /// <summary>
    /// Clicks; every box it opens (a modal form under Mono) is recorded by its title, shown to `seen`, and closed from
    /// a timer that ticks inside the box's own message loop.
    /// </summary>
    private static List<string> ClickClosingBoxes(Control clicked, Action? click = null, Action<Form>? seen = null)
    {
        var titles = new List<string>();
        var owner = clicked.FindForm();
        // A Windows Forms timer ticks on the UI thread, including inside the modal box's own
        // message loop, so it can close the box while the click is still blocked.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // Every visible form other than the clicked control's own form counts as an opened
            // box; ToList copies the forms because closing one changes OpenForms.
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f != owner && f.Visible).ToList())
            {
                titles.Add(box.Text);
                seen?.Invoke(box);
                box.Close();
            }
        };
        timer.Start();
        (click ?? ((Button)clicked).PerformClick)();
        // The click returns only after its boxes were closed, so titles is complete here.
        return titles;
    }

    /// <summary>
    /// Single throws on no match or on several matches, so an ambiguous label fails the test; the
    /// prefix comparison is ordinal.
    /// </summary>
    private static T Find<T>(Form form, string textStart) where T : Control =>
        form.Controls.OfType<T>().Single(c => c.Text.StartsWith(textStart, StringComparison.Ordinal));

    /// <summary>
    /// Prepends dir to the PATH saved at construction rather than the current PATH, so repeated
    /// calls do not pile up.
    /// </summary>
    private void PutFirstOnPath(string dir) => Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + _path);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        // Deletes the temp folder recursively, together with everything the test wrote there.
        Directory.Delete(_temp, true);
    }
}
