/*
 * Finds the mail item an Outlook application object is working on, trying three places in a fixed
 * order.
 */
using System.Windows.Forms;

namespace MelnoRia.AddIn.Common
{
    public static partial class InProcessOffice
    {
        /// <summary>
        /// The explorer's inline reply comes first, then the open inspector's item, then the first
        /// selected item (the selection is 1-based). A step that throws is skipped, and null
        /// returns when no candidate passes _isMailLike.
        /// </summary>
        private static object _resolveAnyMailFromApp(object appObj) { if (appObj == null) return null; try { dynamic app = appObj; try { var expl = app.ActiveExplorer(); if (expl != null) { dynamic ir = null; try { ir = expl.ActiveInlineResponse; } catch { } if (ir != null && InProcessOffice._isMailLike(ir)) return ir; } } catch { } try { var insp = app.ActiveInspector(); if (insp?.CurrentItem != null && InProcessOffice._isMailLike(insp.CurrentItem)) return insp.CurrentItem; } catch { } try { var sel = app.ActiveExplorer()?.Selection; if (sel != null && (int)sel.Count >= 1) { var item = sel[1]; if (InProcessOffice._isMailLike(item)) return item; } } catch { } } catch { return null; } return null; }
    }
}
