namespace MelnoRia.AddIn.Common;

public static partial class InProcessOffice
{
    /// <summary>Word Selection. P18: прямой live property. NoSurfaceSelect: pane Selection-first.</summary>
    public static object ResolveWordSelection(object appObj = null, OfficeHostSurface surface = null)
    {
        if (appObj == null)
        {
            // With no application passed in, the host's stored Application is used; if that is
            // also null, there is no selection.
            appObj = OfficeHostContext.Application;
        }

        if (appObj == null)
        {
            return null;
        }

        try
        {
            // NoSurfaceSelect: Common Add-in pane (WebView) selection before stale Active Selection.
            if (surface?.ParentWindow is object wordPaneWindow)
            {
                try
                {
                    // Late-bound access means a pane window lacking Selection throws here and the
                    // code falls back to the application's Selection.
                    dynamic window = wordPaneWindow;
                    object selectionViaPane = window.Selection;
                    if (selectionViaPane != null)
                    {
                        return selectionViaPane;
                    }
                }
                catch
                {
                    // pane window property unavailable; fall through to full resolution
                }
            }

            // Read on every call rather than stored, so each caller sees the current selection;
            // any COM failure yields null instead of throwing.
            dynamic app = appObj;

            // Live COM property access — never cache IDispatch selection.
            return app.Selection;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Outlook MailItem (surface→explorer→inspector). Profile MS-OUTLOOK-ACTIVE-RESOLVER.</summary>
    public static object ResolveOutlookMailItem(
        object appObj = null,
        OfficeHostSurface surface = null)
    {
        if (appObj == null)
        {
            appObj = OfficeHostContext.Application;
        }

        object mail = null;
        // MS-002 final: Common pane — окно поверхности.
        if (surface?.ParentWindow is object surfaceParent)
        {
            // A surface item only wins at once when it is an unsent draft; a received item waits
            // so a compose elsewhere can take priority.
            mail = _resolveFromOutlookSurface(surfaceParent);
            if (mail != null && IsUnsentMail(mail))
            {
                return mail;
            }
        }

        // MS-UNSENT-COMPOSE-PRIORITY: не подменять compose на приём/простой inspector.
        object unsent = _resolveUnsentComposeFromApp(appObj);
        if (unsent != null)
        {
            return unsent;
        }

        // Non-unsent mail from surface (read window)
        if (mail != null)
        {
            return mail;
        }

        // The last resort when neither a surface item nor any unsent compose was found.
        return _resolveAnyMailFromApp(appObj);
    }

    /// <summary>Unsent compose приоритет: ActiveExplorer.ActiveInlineResponse — раньше inspector.</summary>
    private static object _resolveUnsentComposeFromApp(object appObj)
    {
        if (appObj == null)
        {
            return null;
        }

        try
        {
            dynamic app = appObj;

            // MS-002 final P0: inline compose в reading pane — ActiveExplorer.
            try
            {
                dynamic explorer = app.ActiveExplorer();
                if (explorer != null)
                {
                    object inline = null;
                    // ActiveInlineResponse may throw when there is no inline reply; that is
                    // treated as no inline item and the inspector is still checked.
                    try
                    {
                        inline = explorer.ActiveInlineResponse;
                    }
                    catch
                    {
                    }

                    if (inline != null && _isMailLike(inline))
                    {
                        if (IsUnsentMail(inline))
                        {
                            return inline;
                        }
                    }
                }
            }
            catch
            {
            }

            // 2) ActiveInspector().CurrentItem (SendCommand compose path)
            dynamic inspector = app.ActiveInspector();
            if (inspector != null)
            {
                // An inspector open on a received message is skipped here, so only unsent drafts
                // are returned.
                object item = inspector.CurrentItem;
                if (item != null)
                {
                    if (_isMailLike(item) && IsUnsentMail(item))
                    {
                        return item;
                    }
                }
            }
        }
        catch
        {
        }

        return null;
    }
}
