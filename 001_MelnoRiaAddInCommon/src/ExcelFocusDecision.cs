using System;

namespace MelnoRia.AddIn.Common
{
    /// <summary>
    /// Pure decision logic for the Excel focus bridge.
    /// </summary>
    internal static class ExcelFocusDecision
    {
        public const string GridWindowClass = "EXCEL7";

        /// <summary>
        /// True when a click elsewhere should refocus the Excel grid so keyboard shortcuts return
        /// without the user having to click the grid first.
        /// </summary>
        /// <param name="paneHoldsFocus">Our task pane's WebView2 currently has focus.</param>
        /// <param name="clickInsidePane">The click landed over our own pane.</param>
        /// <param name="clickedWindowClass">Win32 class under the cursor ("EXCEL7" = cell grid).</param>
        public static bool ShouldTakeFocusFromPane(bool paneHoldsFocus, bool clickInsidePane, string? clickedWindowClass)
        {
            // Only a click outside the pane that lands on the cell grid takes focus back; clicks
            // on other Excel windows leave it alone.
            if (!paneHoldsFocus)
                return false;

            if (clickInsidePane)
                return false;

            // Ordinal, case-sensitive match; a null class name never matches.
            return string.Equals(clickedWindowClass, GridWindowClass, StringComparison.Ordinal);
        }
    }
}
