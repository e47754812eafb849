using System;

namespace MelnoRia.AddIn.Common;

/// <summary>
/// Office read/write shared between the Outlook and Word add-ins. Outlook objects are reached
/// through late binding (`dynamic`) on the host application object, so no Office interop
/// assemblies are referenced.
/// </summary>
public static partial class InProcessOffice
{
    // First item of the active explorer's selection, when it is mail-like; null otherwise.
    public static object ResolveOutlookExplorerSelection(object appObj = null)
    {
        // With no argument, the host's application object is used; without either, no item can be
        // resolved.
        if (appObj == null) appObj = OfficeHostContext.Application;
        if (appObj == null) return null;
        try
        {
            dynamic app = appObj;
            object explorer = app.ActiveExplorer();
            object selection = explorer == null ? null : ((dynamic)explorer).Selection;
            // Outlook collections are 1-based, so index 1 below is the first selected item; an
            // empty selection returns null before it is read.
            if (selection == null || (int)((dynamic)selection).Count < 1) return null;
            dynamic item = ((dynamic)selection)[1];
            return _isMailLike(item) ? item : null;
        }
        catch
        {
            return null;
        }
    }

    // Item the user is working on: the open inspector's item, then the first selected explorer
    // item (either must be categorizable), falling back to the current mail item.
    public static object ResolveOutlookOpenItem(object appObj = null, OfficeHostSurface surface = null)
    {
        if (appObj == null) appObj = OfficeHostContext.Application;
        if (appObj == null) return null;
        try
        {
            dynamic app = appObj;
            // Each lookup gets its own try so that a missing or failing inspector still lets the
            // explorer selection be tried.
            try
            {
                object inspector = app.ActiveInspector();
                object current = inspector == null ? null : ((dynamic)inspector).CurrentItem;
                if (current != null && _isCategorizable(current)) return current;
            }
            catch
            {
            }
            try
            {
                object explorer = app.ActiveExplorer();
                object selection = explorer == null ? null : ((dynamic)explorer).Selection;
                if (selection != null && (int)((dynamic)selection).Count >= 1)
                {
                    object item = ((dynamic)selection)[1];
                    if (_isCategorizable(item)) return item;
                }
            }
            catch
            {
            }
        }
        catch
        {
        }
        // Both earlier lookups failed, found nothing or found an item that can't take categories,
        // so this fallback is reached. Any late-binding failure above ends up here too.
        return ResolveOutlookMailItem(appObj, surface);
    }

    // Maps the item's Outlook object class onto "appointment", "task" or "mail".
    public static string OutlookItemTypeName(object item)
    {
        try
        {
            int itemClass = Convert.ToInt32(((dynamic)item).Class);
            // 26 = appointment, 53 = meeting request
            if (itemClass == 26 || itemClass == 53) return "appointment";
            // 48 = task
            if (itemClass == 48) return "task";
            // Any class other than 26, 53 or 48, including objects that aren't mail, is reported
            // as "mail".
            return "mail";
        }
        catch
        {
            // A missing or unreadable Class property also reads as "mail", so this method never
            // throws.
            return "mail";
        }
    }

    // Appointments, mail, tasks and meeting requests carry categories.
    private static bool _isCategorizable(object item)
    {
        try
        {
            int itemClass = Convert.ToInt32(((dynamic)item).Class);
            // Only classes 26, 43, 48 and 53 count; every other class, and any failure to read
            // Class, gives false.
            switch (itemClass)
            {
                case 26:
                case 43:
                case 48:
                case 53:
                    return true;
                default:
                    return false;
            }
        }
        catch
        {
            return false;
        }
    }
}
