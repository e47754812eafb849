/*
 * Stores one process-wide Office application object and a host tag in static properties that only
 * Set and Clear can change.
 */
using System;

namespace MelnoRia.AddIn.Common
{
    /// <summary>
    /// Holds the late-bound Office application root for the current process.
    /// </summary>
    public static class OfficeHostContext
    {
        public static string Host
        {
            get;
            private set;
        } = "";

        public static object Application
        {
            get;
            private set;
        }

        public static void Set(object application, string host)
        {
            // Application is assigned before the host is checked, so a blank host throws yet
            // leaves the new application beside the previous Host.
            Application = application ?? throw new ArgumentNullException("application");
            if (!string.IsNullOrWhiteSpace(host))
            {
                // For example, " Excel " is stored as "excel".
                Host = host.Trim().ToLowerInvariant();
                return;
            }
            throw new ArgumentException("host is required", nameof(host));
        }

        public static void Clear()
        {
            Application = null;
            Host = "";
        }
    }
}
