/*
 * Implements the COM entry points of an Office add-in and ties the host application, the custom
 * task pane factory and the ribbon to one pane manager. Attaching needs both the application and
 * the factory, and an open document. It is tried on startup completion, on factory arrival, on
 * each ribbon toggle and by a retry timer. Until a manager exists, toggle state goes to
 * PaneVisibilityStore.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MelnoRia.Core.Logging;

namespace MelnoRia.AddIn.Common
{
    public abstract class AddInConnectBase : IDTExtensibility2, ICustomTaskPaneConsumer, IRibbonExtensibility, IGarvarioRibbonHost
    {
        private object? _application;
        private object? _ctpFactory;
        private HostTaskPaneManager? _paneManager;
        private bool _startupComplete;
        private System.Windows.Forms.Timer? _retryTimer;
        private int _retryCount;
        private object? _ribbonUi;

        protected abstract string HostKind { get; }

        /// <summary>
        /// Registering in the static constructor covers loads before OnConnection runs; the repeat
        /// call there is a no-op.
        /// </summary>
        static AddInConnectBase() => AddInAssemblyResolve.EnsureRegistered();

        protected object? Application => _application;

        public void OnConnection(object application, ExtConnectMode connectMode, object addInInst, ref Array custom)
        {
            AddInAssemblyResolve.EnsureRegistered();
            _application = application;
            OfficeHostContext.Set(application, HostKind);
            SupportLog.Info("addin", $"OnConnection host={HostKind} mode={connectMode}");
            TaskPaneControl.WarmupEnvironment();
        }

        public void OnDisconnection(ExtDisconnectMode removeMode, ref Array custom)
        {
            StopRetryTimer();
            // The manager is disposed and every reference dropped, so a later OnConnection starts
            // from an empty state.
            _paneManager?.Dispose();
            _paneManager = null;
            _ctpFactory = null;
            _application = null;
            _ribbonUi = null;
            OfficeHostContext.Clear();
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnStartupComplete(ref Array custom)
        {
            SupportLog.Info("addin", $"OnStartupComplete host={HostKind} ctpFactory={_ctpFactory != null}");
            // Set before the attach attempt so a manager attached later, by toggle or timer, still
            // receives NotifyHostStartupComplete.
            _startupComplete = true;
            TryAttachPaneManager();
            _paneManager?.NotifyHostStartupComplete();
        }

        public void OnBeginShutdown(ref Array custom)
        {
            StopRetryTimer();
        }

        public void CTPFactoryAvailable(object ctpFactoryInst)
        {
            SupportLog.Info("addin", $"CTPFactoryAvailable host={HostKind}");
            _ctpFactory = ctpFactoryInst;

            // A false result, for example while no document is open, hands further attempts to the
            // retry timer.
            if (!TryAttachPaneManager())
            {
                StartRetryTimer();
            }
        }

        public string GetCustomUI(string ribbonId)
        {
            SupportLog.Info("ribbon", $"GetCustomUI host={HostKind} ribbonId={ribbonId}");
            return AssistRibbon.GetXml(HostKind, ribbonId);
        }

        public void OnRibbonLoad(object ribbonUi)
        {
            _ribbonUi = ribbonUi;
            SupportLog.Info("ribbon", $"OnRibbonLoad host={HostKind}");
        }

        public void OnToggleAssistPane(object? control, bool pressed)
        {
            // Each toggle retries the attach, so a document opened after the timer gave up still
            // gets a pane.
            TryAttachPaneManager();
            if (_paneManager == null)
            {
                // With no manager the choice is only persisted; GetAssistPanePressed then reads it
                // back.
                PaneVisibilityStore.Save(pressed);
                SupportLog.Warn("ribbon", $"OnToggleAssistPane host={HostKind} pressed={pressed} (no pane manager yet)");
                return;
            }

            _paneManager.SetPreferredVisible(pressed);
            _paneManager.Sync();
        }

        public bool GetAssistPanePressed(object? control)
        {
            if (_paneManager != null)
                return _paneManager.IsActivePaneVisible();

            // Before any manager exists the button shows the stored preference, with true passed
            // as the default.
            return PaneVisibilityStore.Load(defaultVisible: true);
        }

        private void InvalidateRibbon()
        {
            if (_ribbonUi == null)
                return;

            try
            {
                // Late-bound call on the ribbon object; refreshing just the toggle is tried first,
                // and a full Invalidate is the fallback if that call throws.
                dynamic ui = _ribbonUi;
                ui.InvalidateControl(AssistRibbon.ToggleControlId);
            }
            catch
            {
                try
                {
                    dynamic ui = _ribbonUi;
                    ui.Invalidate();
                }
                catch
                {
                    // Ignore ribbon refresh failures.
                }
            }
        }

        private bool TryAttachPaneManager()
        {
            // Needs the application from OnConnection and the factory from CTPFactoryAvailable;
            // whichever arrives last makes attach possible.
            if (_ctpFactory == null || _application == null)
                return false;

            if (IsWordWithoutDocument())
                return false;

            // Records whether this call created the manager, so a failed first Attach can be
            // rolled back in the no-document handlers below.
            bool created = _paneManager == null;
            try
            {
                _paneManager ??= new HostTaskPaneManager();
                _paneManager.Attach(_ctpFactory, _application, HostKind, InvalidateRibbon);
                StopRetryTimer();
                if (_startupComplete)
                    _paneManager.NotifyHostStartupComplete();
                return true;
            }
            catch (COMException ex) when (IsNoDocumentError(ex))
            {
                // A manager whose first Attach failed is not attached, so the retry timer may start.
                if (created) _paneManager = null;
                return false;
            }
            catch (Exception ex) when (IsNoDocumentError(ex))
            {
                if (created) _paneManager = null;
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure is treated as final: the timer stops, and because a manager
                // created here is kept, StartRetryTimer will not restart it.
                StopRetryTimer();
                MessageBox.Show($"MelnoRia task pane failed to create:\n{ex.Message}", "MelnoRia", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private bool IsWordWithoutDocument()
        {
            if (_application == null)
                return false;

            try
            {
                dynamic app = _application;
                // Only these three host kinds are checked; any other kind, or a failure reading
                // the count, reports false and lets attach proceed.
                if (HostKind == "word")
                    return (int)app.Documents.Count == 0;

                if (HostKind == "powerpoint")
                    return (int)app.Presentations.Count == 0;

                if (HostKind == "excel")
                    return (int)app.Workbooks.Count == 0;

                return false;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsNoDocumentError(Exception ex)
        {
            var message = ex.Message ?? "";
            return message.IndexOf("no document", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("kein Dokument", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void StartRetryTimer()
        {
            // No second timer is started, and none once a manager exists.
            if (_retryTimer != null || _paneManager != null)
                return;

            _retryCount = 0;
            _retryTimer = new System.Windows.Forms.Timer
            {
                Interval = 500
            };
            _retryTimer.Tick += (_, _) =>
            {
                _retryCount++;
                // Ticks every 500 ms; the count reaches 121 after about 60.5 seconds, which ends
                // the retries even without success.
                if (TryAttachPaneManager() || _retryCount > 120)
                    StopRetryTimer();
            };
            _retryTimer.Start();
        }

        private void StopRetryTimer()
        {
            if (_retryTimer == null)
                return;

            _retryTimer.Stop();
            _retryTimer.Dispose();
            _retryTimer = null;
        }
    }
}
