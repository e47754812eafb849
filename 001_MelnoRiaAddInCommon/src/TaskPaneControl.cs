using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using MelnoRia.Core.Config;
using MelnoRia.Core.Logging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MelnoRia.AddIn.Common
{
    /// <summary>
    /// The control the host puts into each custom task pane: a WebView2 showing the platform's web
    /// app, joined to .NET by a PaneBridge. The bridge starts once both the browser is ready and
    /// the host window is known (BindHostSurface), whichever comes last.
    /// </summary>
    [ComVisible(true)]
    [ProgId("MelnoRia.TaskPaneControl")]
    [Guid("399BBE71-B907-441C-B3AF-F87C0C9C3EA7")]
    public class TaskPaneControl : UserControl
    {
        private static readonly object WarmupGate = new object();
        private static Task<CoreWebView2Environment> _environment;

        private readonly WebView2 _webView;
        private PaneBridge _bridge;
        private OfficeHostSurface _surface;
        private bool _started;
        private bool _focusWatched;

        public TaskPaneControl()
        {
            _webView = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_webView);
            // The host binds its window right after creating the control; the binder keeps this
            // control until then.
            HostSurfaceBinder.NoteCreated(this);
            _ = _initializeAsync();
        }

        /// <summary>
        /// Prepares the browser environment once per process; later calls reuse it, and a failed
        /// attempt is made again.
        /// </summary>
        public static void WarmupEnvironment()
        {
            lock (WarmupGate)
            {
                if (_environment != null && !_environment.IsFaulted)
                    return;

                try
                {
                    var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    var folder = WebView2InitDecision.UserDataFolder(localAppData, Process.GetCurrentProcess().Id);
                    _removeOrphanFolders(Path.GetDirectoryName(folder));
                    _environment = CoreWebView2Environment.CreateAsync(null, folder);
                    SupportLog.Info("pane", "WebView2 environment userDataFolder=" + folder);
                }
                catch (Exception ex)
                {
                    SupportLog.Error("pane", "WebView2 environment failed", ex);
                    _environment = Task.FromException<CoreWebView2Environment>(ex);
                }
            }
        }

        public void BindHostSurface(OfficeHostSurface surface)
        {
            _surface = surface ?? throw new ArgumentNullException(nameof(surface));
            SupportLog.Info("pane", "BindHostSurface host=" + surface.HostKind + " hwnd=" + surface.Hwnd);
            // A later bind moves a running bridge to the new window.
            if (_started)
                _bridge.SetHostSurface(surface);
            _tryStart();
        }

        /// <summary>
        /// Folders of host processes that are gone; a folder still in use by another process
        /// cannot be deleted and is left for a later run.
        /// </summary>
        private static void _removeOrphanFolders(string root)
        {
            if (!Directory.Exists(root))
                return;

            var running = new HashSet<int>();
            foreach (var process in Process.GetProcesses())
                running.Add(process.Id);

            foreach (var dir in Directory.GetDirectories(root))
            {
                if (!WebView2InitDecision.IsOrphanProcessFolder(Path.GetFileName(dir), running))
                    continue;

                try
                {
                    Directory.Delete(dir, true);
                    SupportLog.Info("pane", "Removed orphan WebView2 folder " + dir);
                }
                catch (Exception ex)
                {
                    SupportLog.Warn("pane", "Orphan WebView2 folder kept " + dir + ": " + ex.Message);
                }
            }
        }

        private async Task _initializeAsync()
        {
            try
            {
                WarmupEnvironment();
                var environment = await _environment;
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        await _webView.EnsureCoreWebView2Async(environment);
                        break;
                    }
                    catch (Exception ex) when (WebView2InitDecision.ShouldRetryEnsure(attempt, ex.HResult))
                    {
                        SupportLog.Warn("pane", "WebView2 INVALID_STATE attempt=" + attempt + ", retrying");
                        await Task.Delay(250 * attempt);
                    }
                }

                var env = EnvironmentConfig.Resolve(PaneBridge.LoadSavedEnv());
                _webView.CoreWebView2.Navigate(env.WebBaseUrl);
                SupportLog.Info("pane", "WebView2 ready env=" + env.Name + " url=" + env.WebBaseUrl);
                _bridge = new PaneBridge(_webView);
                _tryStart();
            }
            catch (Exception ex)
            {
                SupportLog.Error("pane", "Pane initialization failed", ex);
            }
        }

        private async void _tryStart()
        {
            if (_started || _bridge == null || _surface == null)
                return;

            _started = true;
            _bridge.SetHostSurface(_surface);
            _watchExcelFocus();
            try
            {
                await _bridge.StartAsync();
            }
            catch (Exception ex)
            {
                SupportLog.Error("pane", "PaneBridge start failed", ex);
            }
        }

        /// <summary>
        /// In Excel the pane must hand cell focus back to the grid. The watch needs user32, which
        /// not every runtime can load; the pane works without it.
        /// </summary>
        private void _watchExcelFocus()
        {
            if (_surface.HostKind != "excel")
                return;

            try
            {
                _focusWatched = true;
                ExcelFocusWatch.Register(this, _webView, () => new IntPtr(_surface.Hwnd));
            }
            catch (Exception ex)
            {
                SupportLog.Warn("pane", "Excel focus watch unavailable: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_focusWatched)
                {
                    try { ExcelFocusWatch.Unregister(this); }
                    catch (Exception ex) { SupportLog.Warn("pane", "Excel focus unwatch failed: " + ex.Message); }
                }

                _bridge?.Dispose();
                _bridge = null;
            }

            base.Dispose(disposing);
        }
    }
}
