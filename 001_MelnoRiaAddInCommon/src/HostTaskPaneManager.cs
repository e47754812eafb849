/*
 * Keeps one Office custom task pane for each host window, or for each Outlook explorer and
 * inspector, and keeps the panes in step with a stored show or hide choice. Attach records the
 * pane factory, the application object, the host kind and the saved choice. Once
 * NotifyHostStartupComplete has run, a one-shot 1 ms WinForms timer calls Sync and starts a 1 s
 * polling timer that calls Sync again on every tick. Under _gate, Sync lists the host's surfaces
 * and keys each one by HWND or by the wrapper's identity hash. It creates missing panes through
 * CreateCTP, deletes panes whose surface is gone, and adopts the active pane's Visible flag as the
 * stored choice when the user closed that pane. SetPreferredVisible pushes a choice to every pane
 * and starts or stops polling, and callbacks run only after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MelnoRia.AddIn.Common
{
    /// <summary>
    /// Loads TaskPaneControl into Word/Excel/PowerPoint/Outlook custom task panes, one per host window.
    /// </summary>
    internal sealed class HostTaskPaneManager : IDisposable
    {
        /// <summary>
        /// Guards the pane map, the factory, the application and the preference; the timers and
        /// _hostStartupReleased are read and written outside it.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Maps a surface key from _surfaceKey to its pane object; an entry is stored as soon as
        /// CreateCTP succeeds, even if later setup of that pane failed.
        /// </summary>
        private readonly Dictionary<int, object> _panesByKey = new Dictionary<int, object>();
        /// <summary>
        /// Static, so it is shared by every instance; it holds each fallback key already logged, so
        /// the warning appears once per key.
        /// </summary>
        private static readonly HashSet<int> _hwndFallbackLogged = new HashSet<int>();
        private object _ctpFactory;
        private object _application;
        private string _hostKind = "";
        private Timer _syncTimer;
        /// <summary>
        /// Set by NotifyHostStartupComplete, so an Attach that comes afterwards queues the load
        /// itself.
        /// </summary>
        private bool _hostStartupReleased;
        /// <summary>
        /// Once true, _queueParallelLoad returns at once, and nothing here resets it, so a load is
        /// queued at most once per instance.
        /// </summary>
        private bool _parallelLoadQueued;
        private Timer _parallelLoadTimer;
        private bool _preferredVisible = true;
        private Action _visibilityChanged;
        /// <summary>
        /// True while SetPreferredVisible runs its callback, so a reconcile in that window does not
        /// treat the changing pane state as a user close.
        /// </summary>
        private bool _suppressVisibleSync;
        /// <summary>
        /// Cached Excel counts; -1 forces the first Excel sync to enumerate. For example, with 2
        /// workbooks and 3 windows cached and at least one pane, a tick that sees the same 2 and 3
        /// skips the enumeration.
        /// </summary>
        private int _lastExcelWorkbookCount = -1;
        private int _lastExcelWindowCount = -1;

        public void Attach(object ctpFactory, object application, string hostKind, Action visibilityChanged = null)
        {
            lock (_gate)
            {
                _ctpFactory = ctpFactory;
                _application = application;
                _hostKind = hostKind ?? "";
                _visibilityChanged = visibilityChanged;
                _preferredVisible = PaneVisibilityStore.Load(true);
            }

            Core.Logging.SupportLog.Info("pane",
                "Attach host=" + _hostKind + " preferredVisible=" + _preferredVisible);
            TaskPaneControl.WarmupEnvironment();

            // If startup was released first, the earlier call already set _parallelLoadQueued and
            // this returns at once. Its tick's Sync found no factory and returned, but polling was
            // started when the preference was visible, and later ticks pick up the factory set
            // above.
            if (_hostStartupReleased)
                _queueParallelLoad();
        }

        /// <summary>Idle queue after native OnConnection/OnStartupComplete — pane loads in parallel with host boot.</summary>
        public void NotifyHostStartupComplete()
        {
            // Written outside the lock and read by Attach to decide whether to queue the load.
            _hostStartupReleased = true;
            TaskPaneControl.WarmupEnvironment();
            _queueParallelLoad();
        }

        /// <summary>
        /// The stored choice, which can differ from the real pane state until the next Sync
        /// reconciles the two.
        /// </summary>
        public bool PreferredVisible
        {
            get
            {
                lock (_gate)
                    return _preferredVisible;
            }
        }

        /// <summary>Runtime pane open/closed as seen by the host Visible flag (user may close pane via X).</summary>
        public bool IsActivePaneVisible()
        {
            lock (_gate)
            {
                var pane = _tryGetActivePaneUnlocked();
                // With no active window or no pane for it, the stored choice stands in for the
                // real state.
                if (pane == null)
                    return _preferredVisible;

                try
                {
                    return (bool)pane.Visible;
                }
                catch
                {
                    return _preferredVisible;
                }
            }
        }

        /// <summary>
        /// Hiding does not delete panes: they stay in the map with Visible false, and _ensurePane
        /// creates none while the choice is hidden.
        /// </summary>
        public void SetPreferredVisible(bool visible)
        {
            Action changed;
            lock (_gate)
            {
                _preferredVisible = visible;
                _suppressVisibleSync = true;
                // Saved before the panes change, so the stored value follows the request even when
                // some panes reject it.
                PaneVisibilityStore.Save(visible);

                foreach (dynamic pane in _panesByKey.Values)
                {
                    try
                    {
                        // Each pane's failure is swallowed, so one dead pane does not stop the
                        // rest from updating.
                        pane.Visible = visible;
                    }
                    catch
                    {
                    }
                }

                // Copied under the lock and invoked after it is released, so the callback does not
                // run while _gate is held.
                changed = _visibilityChanged;
            }

            Core.Logging.SupportLog.Info("pane",
                "SetPreferredVisible host=" + _hostKind + " visible=" + visible);

            try
            {
                changed?.Invoke();
            }
            finally
            {
                // The finally clears the flag even if the callback throws; in that case the
                // exception still propagates, and the Sync and timer steps below do not run.
                lock (_gate)
                    _suppressVisibleSync = false;
            }

            if (visible)
            {
                // Showing runs Sync at once, so windows without a pane get one before the first
                // poll.
                Sync();
                _startTimer();
            }
            else
            {
                // Hiding stops polling, so no panes are created and no preference is adopted until
                // visibility is set again.
                _stopTimer();
            }
        }

        public void Sync()
        {
            Action changedAction = null;
            lock (_gate)
            {
                // Does nothing until Attach has supplied both objects, and also after Dispose has
                // nulled them.
                if (_ctpFactory == null || _application == null)
                    return;

                try
                {
                    if (_hostKind == "word")
                        _syncWordWindows();
                    else if (_hostKind == "powerpoint")
                        _syncPowerPointWindows();
                    else if (_hostKind == "excel")
                        _syncExcelWindows();
                    else if (_hostKind == "outlook")
                        _syncOutlookSurfaces();

                    // Runs after the window sync, so a pane just created for the active window is
                    // already counted.
                    changedAction = _reconcilePreferenceFromActivePane();
                }
                catch (Exception ex)
                {
                    // Errors are logged rather than thrown, so a failing host call does not break
                    // later timer ticks.
                    Core.Logging.SupportLog.Warn("pane", "Sync failed: " + ex.Message);
                }
            }

            try
            {
                changedAction?.Invoke();
            }
            catch
            {
            }
        }

        private void _syncWordWindows()
        {
            dynamic app = _application;
            // With no documents it returns before pruning, so existing panes are kept, not
            // deleted.
            if (app.Documents.Count == 0)
                return;

            _syncHostWindows(app);
        }

        private void _syncPowerPointWindows()
        {
            dynamic app = _application;
            if (app.Presentations.Count == 0)
                return;

            _syncHostWindows(app);
        }

        private void _syncExcelWindows()
        {
            dynamic app = _application;
            int workbookCount = (int)app.Workbooks.Count;
            // Resetting both counts to 0 makes the next sync with open workbooks see a change and
            // enumerate; panes are not pruned here.
            if (workbookCount == 0)
            {
                _lastExcelWorkbookCount = 0;
                _lastExcelWindowCount = 0;
                return;
            }

            int windowCount = (int)app.Windows.Count;
            // Excel windows are enumerated again only when a count changes or no pane exists yet.
            if (workbookCount == _lastExcelWorkbookCount
                && windowCount == _lastExcelWindowCount
                && _panesByKey.Count > 0)
                return;

            _lastExcelWorkbookCount = workbookCount;
            _lastExcelWindowCount = windowCount;

            _syncHostWindows(app);
        }

        /// <summary>
        /// Every window gets a key and, if needed, a pane; afterwards every pane whose key was not
        /// seen is deleted. Windows that share a key share one pane.
        /// </summary>
        private void _syncHostWindows(dynamic app)
        {
            var seen = new HashSet<int>();

            foreach (var win in (System.Collections.IEnumerable)app.Windows)
            {
                int key = _surfaceKey(win);
                seen.Add(key);
                _ensurePane(key, win);
            }

            _prune(seen);
        }

        /// <summary>
        /// Explorers and inspectors are listed in separate try blocks, so a failure in one list
        /// still lets the other sync. Surfaces not reached before a throw are missing from seen,
        /// and their panes are pruned.
        /// </summary>
        private void _syncOutlookSurfaces()
        {
            dynamic app = _application;
            var seen = new HashSet<int>();
            int explorerCount = 0;
            int inspectorCount = 0;

            try
            {
                foreach (var exp in (System.Collections.IEnumerable)app.Explorers)
                {
                    explorerCount++;
                    dynamic explorer = exp;
                    int key = _surfaceKey(explorer);
                    seen.Add(key);
                    _ensurePane(key, explorer);
                }
            }
            catch (Exception ex)
            {
                Core.Logging.SupportLog.Warn("pane", "Explorer sync: " + ex.Message);
            }

            try
            {
                foreach (var insp in (System.Collections.IEnumerable)app.Inspectors)
                {
                    inspectorCount++;
                    dynamic inspector = insp;
                    int key = _surfaceKey(inspector);
                    seen.Add(key);
                    _ensurePane(key, inspector);
                }
            }
            catch (Exception ex)
            {
                Core.Logging.SupportLog.Warn("pane", "Inspector sync: " + ex.Message);
            }

            // Outlook may expose zero Explorers even when mail UI exists — use ActiveExplorer.
            if (_panesByKey.Count == 0 && explorerCount == 0)
            {
                try
                {
                    dynamic active = app.ActiveExplorer();
                    if (active != null)
                    {
                        int key = _surfaceKey(active);
                        seen.Add(key);
                        _ensurePane(key, active);
                        explorerCount = 1;
                    }
                }
                catch (Exception ex)
                {
                    Core.Logging.SupportLog.Warn("pane", "ActiveExplorer fallback: " + ex.Message);
                }
            }

            if (_panesByKey.Count == 0)
            {
                Core.Logging.SupportLog.Warn("pane", string.Format(
                    "Outlook sync: no panes yet explorers={0} inspectors={1}",
                    explorerCount, inspectorCount));
            }

            _prune(seen);
        }

        /// <summary>If the user closed the host pane (X / Close), persist Hidden without running Close again.</summary>
        private Action _reconcilePreferenceFromActivePane()
        {
            if (_suppressVisibleSync)
                return null;

            var active = _tryGetActivePaneUnlocked();
            if (active == null)
                return null;

            bool visibleNow;
            try
            {
                visibleNow = (bool)active.Visible;
            }
            catch
            {
                return null;
            }

            if (visibleNow == _preferredVisible)
                return null;

            _preferredVisible = visibleNow;
            PaneVisibilityStore.Save(visibleNow);
            Core.Logging.SupportLog.Info("pane",
                "Preference adopted from pane X/close visible=" + visibleNow);
            return _visibilityChanged;
        }

        /// <summary>
        /// The caller must hold _gate. In Outlook the active explorer is tried before the active
        /// inspector, so the explorer wins when both exist. Any failure, or an active surface with
        /// no pane, gives null.
        /// </summary>
        private dynamic _tryGetActivePaneUnlocked()
        {
            if (_application == null || _panesByKey.Count == 0)
                return null;

            try
            {
                dynamic app = _application;
                dynamic active = null;

                if (_hostKind == "outlook")
                {
                    try { active = app.ActiveExplorer(); }
                    catch { }
                    if (active == null)
                    {
                        try { active = app.ActiveInspector(); }
                        catch { }
                    }
                }
                else
                {
                    try { active = app.ActiveWindow; }
                    catch { }
                }

                if (active == null)
                    return null;

                int key = _surfaceKey(active);
                return _panesByKey.TryGetValue(key, out var found) ? found : null;
            }
            catch
            {
                return null;
            }
        }

        private void _ensurePane(int key, object parentWindow)
        {
            // Do not create panes while user pref is Hidden.
            if (!_preferredVisible)
                return;

            // An existing key is never recreated, even when the earlier setup of that pane failed
            // partway.
            if (_panesByKey.ContainsKey(key))
                return;

            try
            {
                dynamic factory = _ctpFactory;
                dynamic ctp;

                // Creating with a parent window can fail; retry with Type.Missing.
                try
                {
                    ctp = factory.CreateCTP("MelnoRia.TaskPaneControl", " ", parentWindow);
                }
                catch (Exception first)
                {
                    Core.Logging.SupportLog.Warn("pane", string.Format(
                        "CreateCTP with parent failed key={0}: {1}; retry Type.Missing",
                        key, first.Message));
                    // Creates the pane with no parent; if this also throws, the outer catch logs
                    // it and nothing is stored for the key.
                    ctp = factory.CreateCTP("MelnoRia.TaskPaneControl", " ", System.Type.Missing);
                }

                // The pane is stored as soon as it exists, so a failure in width, visibility or
                // binding cannot cause a second CreateCTP for the same key.
                _panesByKey[key] = ctp;
                dynamic cmbLab = ctp;
                try
                {
                    // A docking failure is ignored so width, visibility and binding still run.
                    cmbLab.DockPosition = 2; // msoCTPDockPositionRight
                }
                catch
                {
                }

                // A failure here or on the next line jumps to the outer catch after the pane is
                // stored, so binding is skipped for that pane and is not retried.
                cmbLab.Width = 420;
                cmbLab.Visible = _preferredVisible;

                _bindSurface(ctp, parentWindow, key);
                Core.Logging.SupportLog.Info("pane",
                    "Created CTP key=" + key + " host=" + _hostKind);
            }
            catch (COMException crex)
            {
                Core.Logging.SupportLog.Warn("pane", string.Format(
                    "CreateCTP key={0} failed: {1}",
                    key, crex.Message));
            }
            catch (Exception ex)
            {
                Core.Logging.SupportLog.Warn("pane", string.Format(
                    "CreateCTP key={0} failed: {1}",
                    key, ex.Message));
            }
        }

        /// <summary>
        /// When the pane's ContentControl is already a TaskPaneControl, it is bound directly and
        /// any pending binding is cleared. If the content is null, of another type, or unreadable,
        /// the window, key and host kind are left with HostSurfaceBinder as a pending binding
        /// instead.
        /// </summary>
        private void _bindSurface(dynamic paneObj, object parentWindow, int key)
        {
            try
            {
                dynamic pane = paneObj;
                object content = null;
                try { content = pane.ContentControl; } catch { }
                if (content is TaskPaneControl tpc)
                {
                    tpc.BindHostSurface(new OfficeHostSurface(_hostKind, parentWindow, key));
                    HostSurfaceBinder.ClearPending();
                    return;
                }
            }
            catch (Exception ex)
            {
                Core.Logging.SupportLog.Warn("pane", string.Format(
                    "ContentControl bind failed key={0}: {1}", key, ex.Message));
            }

            HostSurfaceBinder.BindPending(parentWindow, key, _hostKind);
        }

        private void _prune(HashSet<int> alive)
        {
            // Keys are collected first because removing from the dictionary while enumerating its
            // Keys would throw.
            var removeKeys = new List<int>();
            foreach (var key in _panesByKey.Keys)
            {
                if (!alive.Contains(key))
                    removeKeys.Add(key);
            }

            foreach (var key in removeKeys)
            {
                if (_panesByKey.TryGetValue(key, out var pane))
                {
                    // Failures while hiding or deleting are swallowed, and the entry is removed
                    // either way.
                    _tryDisposePane(pane);
                    _panesByKey.Remove(key);
                    Core.Logging.SupportLog.Info("pane", "Disposed CTP key=" + key);
                }
            }
        }

        private static void _tryDisposePane(dynamic pane)
        {
            try
            {
                pane.Visible = false;
                pane.Delete();
            }
            catch
            {
            }
        }

        /// <summary>
        /// A null surface maps to 0, and a nonzero HWND is used as is. Otherwise the key is the
        /// identity hash of the .NET wrapper object, so it follows that object and not the window.
        /// </summary>
        private static int _surfaceKey(dynamic windowOrExplorer)
        {
            if (windowOrExplorer == null)
                return 0;

            int hwnd = _readHwnd(windowOrExplorer);
            if (hwnd != 0)
                return hwnd;

            // Outlook stand-alone Inspector(s): HWND can be 0 until activated; never use 0 as the only key
            // or parallel Explorer + Inspector(s) collide and panes disappear.
            int fallback = RuntimeHelpers.GetHashCode(windowOrExplorer);
            if (_hwndFallbackLogged.Add(fallback))
            {
                Core.Logging.SupportLog.Warn("pane", string.Format(
                    "HWND unread, using RCW hash key={0}",
                    fallback));
            }
            return fallback;
        }

        private static int _readHwnd(dynamic windowOrExplorer)
        {
            if (windowOrExplorer == null)
                return 0;

            try
            {
                dynamic raw = windowOrExplorer;
                dynamic handle = null;
                // If Hwnd is missing or null, HWND is tried; an HWND failure returns 0, which
                // sends the caller to the fallback key.
                try { handle = raw.Hwnd; } catch { }
                if (handle == null)
                {
                    try { handle = raw.HWND; } catch { return 0; }
                }

                return _toHwndInt(handle);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// 64-bit and unsigned values keep only their low 32 bits through unchecked casts; for
        /// example long 0x100001234 becomes 0x1234. Other types go through Convert.ToInt64, and a
        /// failed conversion gives 0.
        /// </summary>
        private static int _toHwndInt(dynamic raw)
        {
            if (raw == null)
                return 0;

            if (raw is int i)
                return i;
            if (raw is long l)
                return unchecked((int)l);
            if (raw is uint u)
                return unchecked((int)u);
            if (raw is ulong ul)
                return unchecked((int)ul);

            try
            {
                return unchecked((int)Convert.ToInt64(raw));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>Create host panes after the boot UI pump has had time to paint.</summary>
        private void _queueParallelLoad()
        {
            // The lock covers only the flag check, so two callers cannot both create the load
            // timer.
            lock (_gate)
            {
                if (_parallelLoadQueued)
                    return;

                _parallelLoadQueued = true;
            }

            Core.Logging.SupportLog.Info("pane",
                "Queue parallel load host=" + _hostKind + " preferredVisible=" + _preferredVisible);
            // A WinForms timer ticks on the UI thread through the message loop, so with a 1 ms
            // interval the first tick runs once pending messages are handled. The tick stops and
            // disposes the timer, so it fires only once.
            _parallelLoadTimer = new Timer { Interval = 1 };
            _parallelLoadTimer.Tick += (_, _) =>
            {
                _stopParallelLoadTimer();
                Core.Logging.SupportLog.Info("pane",
                    "Parallel load start host=" + _hostKind + " preferredVisible=" + _preferredVisible);
                // When the choice is hidden, nothing is created and polling waits for
                // SetPreferredVisible(true).
                if (_preferredVisible)
                {
                    Sync();
                    _startTimer();
                }
            };
            _parallelLoadTimer.Start();
        }

        private void _stopParallelLoadTimer()
        {
            if (_parallelLoadTimer == null)
                return;

            _parallelLoadTimer.Stop();
            _parallelLoadTimer.Dispose();
            _parallelLoadTimer = null;
        }

        private void _startTimer()
        {
            // Does nothing if polling is already running, so repeated show calls do not stack
            // timers.
            if (_syncTimer != null)
                return;

            _syncTimer = new Timer { Interval = 1000 };
            _syncTimer.Tick += (_, _) => Sync();
            _syncTimer.Start();
        }

        private void _stopTimer()
        {
            if (_syncTimer == null)
                return;

            _syncTimer.Stop();
            _syncTimer.Dispose();
            _syncTimer = null;
        }

        public void Dispose()
        {
            // Timers stop first so no tick starts a Sync during teardown. Afterwards the factory
            // and application are null, so any later Sync returns at once.
            _stopTimer();
            _stopParallelLoadTimer();
            lock (_gate)
            {
                foreach (var pane in _panesByKey.Values)
                    _tryDisposePane(pane);

                _panesByKey.Clear();
                _ctpFactory = null;
                _application = null;
            }
        }
    }
}
