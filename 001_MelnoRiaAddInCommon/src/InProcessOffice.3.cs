using System;

namespace MelnoRia.AddIn.Common
{
    /// <summary>
    /// Helpers for talking to Outlook / Office COM objects through
    /// late-bound (dynamic) calls.
    /// </summary>
    public static partial class InProcessOffice
    {
        // ====================================================================
        // Resolution of the "current" MailItem-ish object from OUR side.
        //
        // Walks, in order:
        //   1. CurrentItem
        //   2. ActiveInlineResponse
        //   3. Selection[1]
        // and drops anything that is not MailItem-like.
        // ====================================================================
        private static object
        _resolveFromOutlookSurface( object parentWindow )
        {
            // The outer catch means any failure ends in null rather than an exception, so callers
            // must handle a null result.
            try
            {
                dynamic application = parentWindow;

                // 1. Current item first.
                try
                {
                    // The value is returned only if it looks like a mail, so a non-mail open item
                    // lets the search continue to the inline reply.
                    dynamic inspector = application.CurrentItem;
                    if( inspector != null && _isMailLike( inspector ) )
                        return inspector;
                }
                catch
                {
                }

                // 2. Inline response (compose box in modern Outlook conversations)
                try
                {
                    dynamic response = null;
                    // The inner catch keeps a missing ActiveInlineResponse member from skipping
                    // the null check; either failure falls through to the selection step.
                    try { response = application.ActiveInlineResponse; } catch { }

                    if( response != null ) 
                    {
                        if( _isMailLike( response ) )
                             return response;
                    }
                }
                catch
                {
                }

                // 3. Selection — last resort.
                try
                {
                    dynamic selection = application.Selection;
                    // Count is cast to int because the dynamic binder would otherwise compare a
                    // COM variant; Outlook collections are 1-based, so Selection[1] is the first
                    // selected item.
                    if( selection != null && (int)selection.Count >= 1 )
                    {
                        dynamic maybe = selection[ 1 ];
                        if( _isMailLike( maybe ) )
                            return maybe;
                    }
                }
                catch
                {
                }
            }
            catch
            {
            }

            return null;
        }

        // ====================================================================
        // Detect an unsent MailItem.
        //
        // Outlook exposes this via the Sent property — Sent == false
        // means the user has authored a draft.
        //
        // Returns true if the item's Sent property is false.
        // ====================================================================
        public static bool
        IsUnsentMail( object item )
        {
            // A null item counts as not unsent, the same answer as "can't tell".
            if( item == null )
                return false;

            try
            {
                dynamic mail = item;
                // Convert.ToBoolean turns the late-bound Sent value into a bool; a missing or
                // non-convertible value throws and lands in the catch, giving false.
                bool wasSent = Convert.ToBoolean( mail.Sent );
                return !wasSent;
            }
            catch
            {
                // dynamic late-bound failure should not break the command —
                // treat as "can't tell" and let the caller decide.
                return false;
            }
        }

        /// <summary>
        /// Does the given COM object expose the small set of properties that
        /// make it look like an Outlook.MailItem?
        /// </summary>
        public static bool
        IsMailItem( dynamic item )
        {
            return _isMailLike( item );
        }
    }
}
