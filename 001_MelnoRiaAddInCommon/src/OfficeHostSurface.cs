#nullable enable
using System;

namespace MelnoRia.AddIn.Common
{
    /// <summary>
    /// Carries the host-provided parent window identity for an embedded panel in the same process as Office.
    /// </summary>
    public sealed class OfficeHostSurface
    {
        /// <summary>
        /// Hwnd is not validated; zero or any other value is stored as given, unlike the two
        /// required references.
        /// </summary>
        public OfficeHostSurface(string hostKind, object parentWindow, int hwnd)
        {
            HostKind = hostKind ?? throw new ArgumentNullException(nameof(hostKind));
            ParentWindow = parentWindow ?? throw new ArgumentNullException(nameof(parentWindow));
            Hwnd = hwnd;
        }

        /// <summary>Logical host tag.</summary>
        public string HostKind { get; }

        /// <summary>Host-specific late-bound window object.</summary>
        public object ParentWindow { get; }

        /// <summary>Native parent window handle.</summary>
        public int Hwnd { get; }
    }
}
