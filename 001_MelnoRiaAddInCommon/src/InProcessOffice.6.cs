/*
 * Returns the window's item that passes _isCategorizable, trying the first selected item before
 * the current item, or null when neither qualifies.
 */
using System.Collections.Concurrent;
using System.Windows.Forms;

namespace MelnoRia.AddIn.Common
{
    public static partial class InProcessOffice
    {
        private static object _outlookSurfaceReadItem(object parentWindow)
        {
            try
            {
                dynamic wnd = parentWindow;
                // Each lookup has its own try, so a throw while reading Selection still lets the
                // CurrentItem lookup run.
                try
                {
                    dynamic selection = wnd.Selection;
                    if (selection != null)
                    {
                        int count = (int)(dynamic)selection.Count;
                        if (count >= 1)
                        {
                            // Outlook collections are 1-based, so index 1 is the first selected
                            // item.
                            var item = selection[1];
                            if (_isCategorizable(item))
                            {
                                return item;
                            }
                        }
                    }
                }
                catch { }
                try
                {
                    dynamic current = wnd.CurrentItem;
                    if (current != null && _isCategorizable(current))
                    {
                        return current;
                    }
                }
                catch { }
            }
            catch { return null; }
            // Reached when neither lookup yields an item that passes the check.
            return null;
        }
    }
}
