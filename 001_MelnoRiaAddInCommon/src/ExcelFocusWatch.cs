using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace MelnoRia.AddIn.Common
{
    /// <summary>
    /// Hands keyboard focus back to Excel when a pane embedded inside the Excel
    /// window still holds it after the user interacts with the workbook.
    ///
    /// <para>A thread mouse hook watches left-button releases. The window under
    /// the cursor is found with <c>WindowFromPoint</c>; when a pane holds focus
    /// and the click is classified as belonging to Excel, the WebView's active
    /// element is blurred and focus is set on the clicked window, the pane's
    /// host window or the Excel application window.</para>
    ///
    /// <para>Side door: <c>Application.SheetSelectionChange</c> re-checks
    /// <c>GetFocus</c> on every cell/sheet change.</para>
    /// </summary>
    internal static class ExcelFocusWatch
    {
        /// <summary>Application event interface (<c>_AppEvents</c>).</summary>
        private static readonly Guid AppEventsIid = new Guid("00024413-0000-0000-C000-000000000046");
        /// <summary>
        /// WH_MOUSE installed per thread, so only mouse messages posted to the Excel UI thread that
        /// registered the first pane are seen.
        /// </summary>
        private const int WhMouse = 7;
        private const int WmLButtonUp = 0x0202;

        /// <summary><c>SheetSelectionChange</c> dispatch id on <c>_AppEvents</c>.</summary>
        private const int SheetSelectionChangeDispId = 1558;

        /// <summary>
        /// Gate guards Watches and the hook/event state; the hook callback and the UI thread both
        /// read Watches.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly List<Watch> Watches = new List<Watch>();
        /// <summary>
        /// Held in a static so the delegate passed to SetWindowsHookEx is not collected while the
        /// hook is live.
        /// </summary>
        private static Native.MouseProc _proc;
        private static IntPtr _hook;
        private static bool _eventsHooked;
        private static Action<object, object> _selectionHandler;

        /// <summary>Registers a pane whose child HWND must never keep cell focus.</summary>
        public static void Register(Control paneRoot, WebView2 webView, Func<IntPtr> hostHwnd)
        {
            if (paneRoot == null) throw new ArgumentNullException(nameof(paneRoot));
            if (webView == null) throw new ArgumentNullException(nameof(webView));
            if (hostHwnd == null) throw new ArgumentNullException(nameof(hostHwnd));

            lock (Gate)
            {
                // Re-registering the same root replaces its entry instead of adding a duplicate
                // watch.
                UnregisterUnlocked(paneRoot);
                Watches.Add(new Watch(paneRoot, webView, hostHwnd));
                // Hook and event subscription are installed once, on first registration, and
                // reused by later panes.
                EnsureHookUnlocked();
                EnsureExcelEventsUnlocked();
            }
        }

        public static void Unregister(Control paneRoot)
        {
            if (paneRoot == null) return;
            lock (Gate)
            {
                UnregisterUnlocked(paneRoot);
                // Hook and event are removed only when the last pane is unregistered.
                if (Watches.Count == 0) TeardownUnlocked();
            }
        }

        /// <summary>Side door wired by SheetSelectionChange: release without a known hwnd.</summary>
        internal static void ReleaseIfPaneFocused()
        {
            // Zero never passes IsWindow, so the release goes straight to the pane host or the
            // Excel window.
            ScheduleRelease(IntPtr.Zero);
        }

        /// <summary>
        /// Hops to the pane UI thread because the release drives WebView2 and
        /// Win32 focus. The hook callback itself returns immediately and lets
        /// the click through untouched.
        /// </summary>
        private static void ScheduleRelease(IntPtr preferHwnd)
        {
            Control root = null;
            lock (Gate)
            {
                // Any pane with a live handle will do; it only supplies a thread to marshal onto.
                foreach (var w in Watches)
                {
                    if (!w.PaneRoot.IsHandleCreated) continue;
                    root = w.PaneRoot;
                    break;
                }
            }
            if (root == null) return;

            try
            {
                // BeginInvoke queues the release, so the hook returns before any focus change and
                // the click reaches Excel first.
                root.BeginInvoke(new Action(() => ReleaseFocusedPanes(preferHwnd)));
            }
            catch
            {
                // Pane torn down between the lock and BeginInvoke.
            }
        }

        /// <summary>The Excel application window handle, or zero when unavailable.</summary>
        internal static IntPtr TryExcelAppHwnd()
        {
            try
            {
                dynamic app = OfficeHostContext.Application;
                if (app == null) return IntPtr.Zero;
                object value = app.Hwnd;
                // Hwnd may arrive boxed as int, long or another numeric type; the long case
                // truncates to 32 bits.
                return value is int i ? new IntPtr(i)
                    : value is long l ? new IntPtr((int)l)
                    : new IntPtr(Convert.ToInt32(value));
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        private static void UnregisterUnlocked(Control paneRoot)
        {
            // Iterates backwards so RemoveAt does not skip the entry after a removed one.
            for (int i = Watches.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(Watches[i].PaneRoot, paneRoot)) Watches.RemoveAt(i);
            }
        }

        private sealed class Watch
        {
            public Watch(Control paneRoot, WebView2 webView, Func<IntPtr> hostHwnd)
            {
                PaneRoot = paneRoot;
                WebView = webView;
                HostHwnd = hostHwnd;
            }

            public Control PaneRoot { get; }
            public WebView2 WebView { get; }
            public Func<IntPtr> HostHwnd { get; }
        }

        // ---- Win32 mouse hook ------------------------------------------------

        private static void EnsureHookUnlocked()
        {
            if (_hook != IntPtr.Zero) return;
            _proc = MouseHook;
            // Null module with the current thread id makes this a thread-local hook, not a global
            // one.
            _hook = Native.SetWindowsHookEx(WhMouse, _proc, IntPtr.Zero, Native.GetCurrentThreadId());
            if (_hook == IntPtr.Zero)
            {
                MelnoRia.Core.Logging.SupportLog.Warn(
                    "pane", "Excel focus hook failed: SetWindowsHookEx returned 0");
            }
            else
            {
                MelnoRia.Core.Logging.SupportLog.Info("pane", "Excel focus hook installed");
            }
        }

        /// <summary>
        /// Subscribes to <c>SheetSelectionChange</c> so a cell or sheet change
        /// also releases focus held by a pane.
        /// </summary>
        private static void EnsureExcelEventsUnlocked()
        {
            if (_eventsHooked) return;
            object app = OfficeHostContext.Application;
            // With no application yet, the subscription is retried on the next Register because
            // _eventsHooked stays false.
            if (app == null) return;
            try
            {
                _selectionHandler = (_, _) => ReleaseIfPaneFocused();
                ComEventsHelper.Combine(app, AppEventsIid, SheetSelectionChangeDispId, _selectionHandler);
                // Set only after Combine succeeds, so a failed advise is attempted again on the
                // next registration.
                _eventsHooked = true;
            }
            catch (Exception ex)
            {
                MelnoRia.Core.Logging.SupportLog.Warn(
                    "pane", "Excel SheetSelectionChange advise failed: " + ex.Message);
            }
        }

        private static void TeardownUnlocked()
        {
            if (_hook != IntPtr.Zero)
            {
                Native.UnhookWindowsHookEx(_hook);
                _hook = IntPtr.Zero;
                _proc = null;
            }
            if (_eventsHooked && _selectionHandler != null && OfficeHostContext.Application != null)
            {
                // Remove needs the same delegate instance given to Combine, which is why
                // _selectionHandler is kept.
                try { ComEventsHelper.Remove(OfficeHostContext.Application, AppEventsIid, SheetSelectionChangeDispId, _selectionHandler); }
                catch { }
            }
            // Reset even when Remove threw, so a later Register subscribes afresh.
            _eventsHooked = false;
            _selectionHandler = null;
        }

        /// <summary>
        /// Thread mouse hook: only left-button releases are classified; every
        /// message is passed on to the next hook.
        /// </summary>
        private static IntPtr MouseHook(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // A negative nCode must be passed straight on without processing.
            if (nCode >= 0 && wParam == (IntPtr)WmLButtonUp && lParam != IntPtr.Zero)
            {
                var info = Marshal.PtrToStructure<Native.MouseHookStruct>(lParam);
                // Topmost window under the cursor, not necessarily the focus
                // recipient.
                IntPtr point = Native.WindowFromPoint(info.pt);
                // Falls back to the hook's own target window when no window is found at the point.
                if (point == IntPtr.Zero) point = info.hwnd;
                if (ExcelFocusDecision.ShouldTakeFocusFromPane(
                        AnyPaneHoldsFocus(), IsInsideAPane(point), WindowClass(point)))
                {
                    ScheduleRelease(point);
                }
            }
            // Always returns the next hook's result, so the click is never swallowed.
            return Native.CallNextHookEx(_hook, nCode, wParam, lParam);
        }

        private static bool IsInsideAPane(IntPtr hwnd)
        {
            lock (Gate)
            {
                foreach (var w in Watches)
                {
                    if (w.PaneRoot.IsHandleCreated &&
                        HwndTree.IsSelfOrAncestor(w.PaneRoot.Handle, hwnd))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool AnyPaneHoldsFocus()
        {
            // GetFocus reports focus only for the calling thread's queue, which matches the thread
            // hook.
            return IsInsideAPane(Native.GetFocus());
        }

        private static string WindowClass(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return string.Empty;
            var sb = new StringBuilder(256);
            int length = Native.GetClassName(hwnd, sb, sb.Capacity);
            return length > 0 ? sb.ToString(0, length) : string.Empty;
        }

        private static void ReleaseFocusedPanes(IntPtr preferHwnd)
        {
            // Checked again on the UI thread because focus may have moved since the hook or
            // selection event fired.
            if (!AnyPaneHoldsFocus()) return;

            List<Watch> snapshot;
            // Copied so the loop runs outside the lock and tolerates Register/Unregister from the
            // callbacks.
            lock (Gate) snapshot = new List<Watch>(Watches);

            foreach (var w in snapshot)
            {
                // One failing pane does not stop the others from being released.
                try
                {
                    // Blurs first so the page drops its caret before the HWND focus moves away.
                    BlurWebView(w.WebView);

                    // Preferred: the click's own window, so subsequent Excel
                    // input lands where the user clicked.
                    IntPtr target = preferHwnd;
                    if (!HwndTree.IsWindow(target))
                    {
                        target = w.HostHwnd();
                    }
                    if (!HwndTree.IsWindow(target))
                    {
                        // No click hwnd and no pane host: fall back to the
                        // Excel application window.
                        target = TryExcelAppHwnd();
                    }
                    // Nothing is focused if all three candidates are invalid.
                    if (HwndTree.IsWindow(target)) Native.SetFocus(target);
                }
                catch (Exception ex)
                {
                    MelnoRia.Core.Logging.SupportLog.Warn(
                        "pane", "Excel focus release failed: " + ex.Message);
                }
            }
        }

        private static void BlurWebView(WebView2 webView)
        {
            try
            {
                if (webView.CoreWebView2 != null)
                {
                    // Fire-and-forget; the script may finish after SetFocus has already run.
                    webView.CoreWebView2.ExecuteScriptAsync(
                        "document.activeElement && document.activeElement.blur()");
                }
            }
            catch
            {
                // WebView not initialised — the HWND focus release still applies.
            }
        }

        private static class Native
        {
            [DllImport("user32.dll", SetLastError = true)]
            public static extern IntPtr SetWindowsHookEx(
                int idHook, MouseProc lpfn, IntPtr hMod, uint dwThreadId);

            [DllImport("user32.dll", SetLastError = true)]
            public static extern bool UnhookWindowsHookEx(IntPtr hhk);

            [DllImport("user32.dll")]
            public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll")]
            public static extern IntPtr WindowFromPoint(Point pt);

            [DllImport("user32.dll")]
            public static extern IntPtr SetFocus(IntPtr hWnd);

            [DllImport("user32.dll")]
            public static extern IntPtr GetFocus();

            [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

            [DllImport("kernel32.dll")]
            public static extern uint GetCurrentThreadId();

            public delegate IntPtr MouseProc(int nCode, IntPtr wParam, IntPtr lParam);

            [StructLayout(LayoutKind.Sequential)]
            public struct Point
            {
                public int x;
                public int y;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct MouseHookStruct
            {
                public Point pt;
                /// <summary>
                /// Field order must match the native MOUSEHOOKSTRUCT, since PtrToStructure reads it
                /// positionally.
                /// </summary>
                public IntPtr hwnd;
                public uint wHitTestCode;
                public IntPtr dwExtraInfo;
            }
        }
    }
}
