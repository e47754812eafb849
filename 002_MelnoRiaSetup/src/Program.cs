/*
 * Runs a setup dialog that installs an MSI package through msiexec for one of three environments,
 * and only after the user accepts a license. Main starts SetupForm, whose install button is
 * enabled only while the license box is checked. Install gets a package path from ExtractMsi,
 * which copies an embedded resource to the temp folder or falls back to a file beside the
 * executable. It then runs msiexec with the chosen environment, waits for it, and checks the exit
 * code. Only on success does it write the choice to a per-user env.txt. A temp copy of the package
 * is deleted afterwards, while one beside the executable is kept.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace MelnoRia.Setup;

internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded COM apartment on the UI thread for its dialogs and
    /// common controls.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        // This must run before any window is created, so it stays ahead of Application.Run.
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupForm());
    }
}

internal sealed class SetupForm : Form
{
    /// <summary>
    /// All three radio buttons are direct children of the form, so Windows Forms treats them as one
    /// group and at most one is checked; _selectedEnv reads them.
    /// </summary>
    private readonly RadioButton _mainRadio;
    private readonly RadioButton _intRadio;
    private readonly RadioButton _devRadio;
    private readonly CheckBox _acceptLicense;
    /// <summary>
    /// Starts disabled and follows the license checkbox through the CheckedChanged handler below.
    /// </summary>
    private readonly Button _installButton;
    /// <summary>
    /// Its maximum width of 180 makes long text wrap before the cancel button. For example,
    /// starting at x=26, the text ends by x=206, left of the button at x=220.
    /// </summary>
    private readonly Label _statusLabel;

    public SetupForm()
    {
        Text = "MelnoRia Setup";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new System.Drawing.Size(460, 360);
        this.Font = new System.Drawing.Font("Segoe UI", 9F);

        var title = new Label
        {
            Text = "MelnoRia",
            Font = new System.Drawing.Font("Segoe UI", 16F, System.Drawing.FontStyle.Bold),
            AutoSize = true,
            Location = new System.Drawing.Point(24, 16),
        };
        var subtitle = new Label
        {
            Text = "Office-Add-in für Word und Outlook (64-Bit Office).",
            AutoSize = true,
            Location = new System.Drawing.Point(26, 52),
            MaximumSize = new System.Drawing.Size(410, 0),
        };
        var warnClose = new Label
        {
            Text = "Bitte Word und Outlook vor der Installation schließen.",
            AutoSize = true,
            Location = new System.Drawing.Point(26, 78),
            ForeColor = System.Drawing.Color.FromArgb(80, 80, 80),
        };

        var envLabel = new Label
        {
            Text = "Umgebung",
            AutoSize = true,
            Location = new System.Drawing.Point(26, 112),
            Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold),
        };
        // Checked by default, so _selectedEnv yields "main" unless the user picks another option.
        _mainRadio = new RadioButton
        {
            Text = "main — Produktion",
            Checked = true,
            AutoSize = true,
            Location = new System.Drawing.Point(40, 138),
        };
        _intRadio = new RadioButton
        {
            Text = "int — Integration",
            AutoSize = true,
            Location = new System.Drawing.Point(40, 162),
        };
        _devRadio = new RadioButton
        {
            Text = "dev — Lokal (localhost:8000)",
            AutoSize = true,
            Location = new System.Drawing.Point(40, 186),
        };

        _acceptLicense = new CheckBox
        {
            Text = "Ich akzeptiere die Lizenzbedingungen (RalvaLix AG / MelnoRia).",
            AutoSize = true,
            Location = new System.Drawing.Point(26, 230),
            MaximumSize = new System.Drawing.Size(410, 0),
        };

        var licenseLink = new LinkLabel
        {
            Text = "Lizenz anzeigen",
            AutoSize = true,
            Location = new System.Drawing.Point(26, 256),
        };
        licenseLink.LinkClicked += (_, _) => ShowLicense();

        _installButton = new Button
        {
            Text = "Installieren",
            Size = new System.Drawing.Size(120, 32),
            Location = new System.Drawing.Point(320, 300),
            Enabled = false,
        };
        _installButton.Click += (_, _) => Install();
        // Keeps the button in step with the checkbox; Install still checks the box itself as a
        // second guard.
        _acceptLicense.CheckedChanged += (_, _) => _installButton.Enabled = _acceptLicense.Checked;

        var cancelButton = new Button
        {
            Text = "Abbrechen",
            Size = new System.Drawing.Size(90, 32),
            Location = new System.Drawing.Point(220, 300),
            DialogResult = DialogResult.Cancel,
        };
        // Closing the main form ends Application.Run and with it the process.
        cancelButton.Click += (_, _) => Close();

        _statusLabel = new Label
        {
            Text = "",
            AutoSize = true,
            Location = new System.Drawing.Point(26, 308),
            MaximumSize = new System.Drawing.Size(180, 0),
            ForeColor = System.Drawing.Color.FromArgb(60, 60, 60),
        };

        Controls.Add(title);
        Controls.Add(subtitle);
        Controls.Add(warnClose);
        Controls.Add(envLabel);
        Controls.Add(_mainRadio);
        Controls.Add(_intRadio);
        Controls.Add(_devRadio);
        Controls.Add(_acceptLicense);
        Controls.Add(licenseLink);
        Controls.Add(_statusLabel);
        Controls.Add(cancelButton);
        Controls.Add(_installButton);
        // Enter triggers the install button, which does nothing while it is disabled, and Escape
        // triggers cancel.
        AcceptButton = _installButton;
        CancelButton = cancelButton;
    }

    /// <summary>
    /// Shows a modal license viewer. The using declaration disposes the dialog, because a form
    /// shown with ShowDialog is not disposed when it closes.
    /// </summary>
    private static void ShowLicense()
    {
        using var dialog = new Form
        {
            Text = "MelnoRia — Lizenz",
            Size = new System.Drawing.Size(520, 420),
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            FormBorderStyle = FormBorderStyle.Sizable,
        };
        var box = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            Font = new System.Drawing.Font("Segoe UI", 9F),
            Text =
                "MelnoRia — Endbenutzer-Lizenzvereinbarung\r\n\r\n" +
                "Copyright (c) RalvaLix AG, Schweiz. Alle Rechte vorbehalten.\r\n\r\n" +
                "1. Lizenz\r\nRalvaLix AG gewährt eine nicht ausschliessliche, nicht übertragbare Lizenz zur Installation und Nutzung von MelnoRia " +
                "auf Windows mit 64-Bit Microsoft Office, ausschliesslich mit gültigem GARVARIO-/RalvaLix-Konto und geltenden Plattformbedingungen.\r\n\r\n" +
                "2. Einschränkungen\r\nKein Reverse Engineering, keine Weiterverteilung als eigenständiges Produkt, soweit nicht zwingendes Recht dies erlaubt. " +
                "Nutzung unterliegt Mandats-Freigaben und Abonnement.\r\n\r\n" +
                "3. Daten\r\nInhalte (Dokument-/Mail-Kontext) werden gemäss Datenschutzhinweisen und Privacy-Einstellungen des Mandanten verarbeitet.\r\n\r\n" +
                "4. Haftung\r\nSoftware wird — soweit gesetzlich zulässig — ohne Mängelgewähr bereitgestellt. Keine Haftung für mittelbare Schäden, " +
                "soweit nicht Vorsatz/grobe Fahrlässigkeit.\r\n\r\n" +
                "5. Recht\r\nSchweizerisches Recht. Gerichtsstand am Sitz der RalvaLix AG, soweit zulässig.\r\n\r\n" +
                "English summary: Non-exclusive license for MelnoRia with a valid GARVARIO account and 64-bit Office. No redistribution. Swiss law applies.",
        };
        var closeBtn = new Button { Text = "Schliessen", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom, Height = 36 };
        dialog.Controls.Add(box);
        // The text box fills whatever space the bottom-docked close button leaves.
        dialog.Controls.Add(closeBtn);
        // The button's DialogResult of OK ends ShowDialog, and Enter presses it.
        dialog.AcceptButton = closeBtn;
        dialog.ShowDialog();
    }

    /// <summary>
    /// Maps the radio selection to a fixed word. "int" is tested first, then "dev", and "main" is
    /// the default when neither is checked.
    /// </summary>
    private string _selectedEnv()
    {
        if (_intRadio.Checked)
        {
            return "int";
        }

        if (_devRadio.Checked)
        {
            return "dev";
        }

        return "main";
    }

    /// <summary>
    /// Runs the whole install on the UI thread. It locks the inputs, gets the package, runs msiexec
    /// and waits for it, then writes env.txt and closes. On any exception it shows the message and
    /// unlocks the inputs so the user can retry.
    /// </summary>
    private void Install()
    {
        if (!_acceptLicense.Checked)
        {
            MessageBox.Show(this, "Bitte die Lizenzbedingungen akzeptieren.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var env = _selectedEnv();
        // Locks the inputs so the environment cannot change and a second install cannot start
        // while msiexec runs.
        _installButton.Enabled = false;
        _mainRadio.Enabled = false;
        _intRadio.Enabled = false;
        _devRadio.Enabled = false;
        _acceptLicense.Enabled = false;
        _statusLabel.Text = "Installiere…";
        // The thread blocks in WaitForExit below, so pending paint messages are processed here to
        // show the status text first.
        Application.DoEvents();

        // Declared outside the try so finally can see it; it stays null when ExtractMsi throws,
        // and then nothing is deleted.
        string? msiPath = null;
        try
        {
            msiPath = ExtractMsi();
            // The path is quoted because temp and install folders can contain spaces. env is
            // always one of three fixed words and needs no quoting. It reaches the package as the
            // GARVARIO_ENV property. /qb+ shows basic progress UI plus a final dialog.
            var args = $"/i \"{msiPath}\" GARVARIO_ENV={env} /qb+";
            var psi = new ProcessStartInfo
            {
                FileName = "msiexec.exe",
                Arguments = args,
                UseShellExecute = true,
            };
            // A null result from Process.Start is turned into an exception so the catch block
            // reports it like any other failure.
            using var process = Process.Start(psi) ?? throw new InvalidOperationException("msiexec konnte nicht gestartet werden.");
            // Blocks the UI thread until msiexec ends, so the form does not respond during the
            // install.
            process.WaitForExit();
            // 3010 and 1641 are msiexec's successes that ask for or start a reboot.
            if (process.ExitCode != 0 && process.ExitCode != 3010 && process.ExitCode != 1641)
            {
                throw new InvalidOperationException(
                    $"Installation fehlgeschlagen (msiexec Exit {process.ExitCode}).\n" +
                    "Falls eine frühere Installation fehlgeschlagen ist: Windows Apps → MelnoRia deinstallieren, erneut versuchen.\n" +
                    "Prüfen: 64-Bit Office, WebView2 Runtime, Word/Outlook geschlossen.");
            }

            // Written only after a successful exit code. A failed install leaves any existing env.txt as
            // it was.
            WriteEnvFile(env);
            _statusLabel.Text = "Fertig.";
            MessageBox.Show(
                this,
                "MelnoRia wurde installiert.\n\n" +
                "1. Word oder Outlook neu starten\n" +
                "2. Datei → Optionen → Add-Ins → COM-Add-Ins → MelnoRia aktivieren\n" +
                "3. Task Pane → Settings → Login",
                "Installation erfolgreich",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            // Closing the form after success ends the application.
            Close();
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Fehler";
            MessageBox.Show(this, ex.Message, "Installation fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Restores the button from the checkbox state, which keeps the rule set in the
            // constructor.
            _installButton.Enabled = _acceptLicense.Checked;
            _mainRadio.Enabled = true;
            _intRadio.Enabled = true;
            _devRadio.Enabled = true;
            _acceptLicense.Enabled = true;
        }
        finally
        {
            // Only temp copies are deleted. A path under the executable's folder came from the
            // local fallback in ExtractMsi and is kept. The prefix test ignores case, as Windows
            // paths do.
            if (msiPath != null && !msiPath.StartsWith(AppDomain.CurrentDomain.BaseDirectory, StringComparison.OrdinalIgnoreCase))
            {
                // Errors during cleanup are swallowed so they cannot replace the result already
                // shown to the user.
                try { File.Delete(msiPath); } catch { /* ignore */ }
            }
        }
    }

    /// <summary>
    /// Returns a path to an MSI. It prefers an embedded resource, which it copies to a unique temp
    /// file. Without one it tries MelnoRia.msi beside the executable, then any MelnoRia-*.msi
    /// there, and throws if none exists.
    /// </summary>
    private static string ExtractMsi()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Manifest resource names carry a namespace prefix, so the suffix is matched; Array.Find
        // returns the first match or null.
        var resourceName = Array.Find(assembly.GetManifestResourceNames(), n => n.EndsWith("MelnoRia.msi", StringComparison.OrdinalIgnoreCase));
        if (resourceName == null)
        {
            var local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MelnoRia.msi");
            if (!File.Exists(local))
            {
                // Used only when no exact MelnoRia.msi exists. Whichever match the file system
                // lists first is taken.
                var found = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "MelnoRia-*.msi");
                if (found.Length > 0)
                {
                    local = found[0];
                }
            }

            if (File.Exists(local))
            {
                return local;
            }

            throw new InvalidOperationException("MSI fehlt im Setup. Bitte MelnoRia-Setup neu bauen (scripts\\Build-Msi.ps1).");
        }

        // The "N" format gives 32 hex digits without hyphens, so each run writes to its own file
        // name.
        var outPath = Path.Combine(Path.GetTempPath(), $"MelnoRia-{Guid.NewGuid():N}.msi");
        using var stream = assembly.GetManifestResourceStream(resourceName) ?? throw new InvalidOperationException("Embedded MSI stream missing.");
        // Both streams are disposed when the method returns, so the file is flushed and closed
        // before msiexec opens it.
        using var output = File.Create(outPath);
        stream.CopyTo(output);
        return outPath;
    }

    /// <summary>
    /// Stores the chosen environment in the user's local application data folder. Existing content
    /// of env.txt is overwritten.
    /// </summary>
    private static void WriteEnvFile(string environment)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalvaLix", "MelnoRia");
        // Does nothing if the folder already exists.
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "env.txt"), environment.Trim());
    }
}
