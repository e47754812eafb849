/*
 * Returns the first mail item selected in Outlook's active explorer. Any other failure is
 * rewrapped as OfficeToolArgumentException, so callers handle one exception type.
 */
using System;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static object _outlookExplorerSelectionMail()
        {
            object outlook = InProcessOffice.ResolveApplication("outlook");
            try
            {
                dynamic explorer = ((dynamic)outlook).ActiveExplorer();
                dynamic sel = explorer != null ? explorer.Selection : null;
                // A null explorer or an empty selection is rejected here, before sel[1] is read.
                if (sel == null || (int)sel.Count < 1)
                {
                    throw new OfficeToolArgumentException("source=selection needs a mail selected in the explorer list.");
                }
                // Outlook collections are 1-based, so this is the first selected item; any further
                // selected items are ignored.
                dynamic item = sel[1];
                if (!InProcessOffice.IsMailItem(item))
                {
                    throw new OfficeToolArgumentException("source=selection: the explorer selection is not a mail item.");
                }
                return item;
            }
            catch (OfficeToolArgumentException) { throw; }
            catch (Exception ex) { throw new OfficeToolArgumentException("source=selection failed: " + ex.Message); }
        }
    }
}
