using System;

namespace MelnoRia.AddIn.Common
{
    /// <summary>
    /// Converts host callbacks into the surface contract consumed by the pane
    /// control.
    /// </summary>
    /// <remarks>
    /// A thread-local latch holds the most recently created task pane control
    /// until the following bind call on the same thread supplies its host window.
    /// </remarks>
    internal static class HostSurfaceBinder
    {
        /// <summary>
        /// ThreadStatic keeps a pane created on one thread from binding to another thread's host
        /// window.
        /// </summary>
        [ThreadStatic]
        private static TaskPaneControl _pending;

        public static void NoteCreated(TaskPaneControl control)
        {
            _pending = control ?? throw new ArgumentNullException(nameof(control));
        }

        public static void ClearPending()
        {
            _pending = null;
        }

        public static void BindPending(object parentWindow, int hwnd, string hostKind)
        {
            // The latch is cleared before checking, so each created control binds at most once.
            TaskPaneControl control = _pending;
            _pending = null;
            if (control == null)
            {
                // A bind with no pending control is logged and dropped; the window is not kept for
                // a later control.
                MelnoRia.Core.Logging.SupportLog.Warn(
                    "pane", string.Format("BindPending missed hwnd={0} host={1}", hwnd, hostKind));
                return;
            }

            control.BindHostSurface(new OfficeHostSurface(hostKind, parentWindow, hwnd));
        }
    }
}
