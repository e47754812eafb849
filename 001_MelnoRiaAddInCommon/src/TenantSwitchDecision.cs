namespace MelnoRia.AddIn.Common {
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The tenant switcher's guard rules. A switch is only desired once
    /// a concrete session exists.
    /// </summary>
    internal static class TenantSwitchDecision {
        /// <summary>
        /// Compared ordinally, so the state strings must match these constants exactly, including
        /// case.
        /// </summary>
        public const string SignedIn = "signedIn";
        public const string SelectingInstance = "selectingInstance";

        /// <summary>
        /// May the switcher open the picker right now? Only from a settled
        /// signed-in state: never from signedOut, selectingInstance or loading.
        /// </summary>
        public static bool MayOpenPicker(string authState) {
            return string.Equals(authState, SignedIn, StringComparison.Ordinal);
        }

        /// <summary>
        /// Does the bootstrap offer anything besides the instance we are already
        /// on? With a single membership the switcher stays disabled.
        /// </summary>
        public static bool HasAlternative(IReadOnlyList<string> offeredInstanceIds, string currentInstanceId) {
            // An empty list, or one holding only the current id, answers false; a null list throws
            // on enumeration.
            foreach (string offered in offeredInstanceIds) {
                if (!string.Equals(offered, currentInstanceId, StringComparison.Ordinal)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Cancelling the picker restores the state that opened it and keeps the
        /// session — only meaningful from selectingInstance with a known
        /// instance.
        /// </summary>
        public static bool CancelKeepsSession(string authState, string currentInstanceId) {
            // A blank current id means no session is known, so cancelling cannot restore one.
            return string.Equals(authState, SelectingInstance, StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(currentInstanceId);
        }

        /// <summary>
        /// A different instance arriving means the store has turned over: the
        /// host must drop its old-instance snapshot of the tenant's
        /// sessions. Absent a previous id there is nothing to decide.
        /// </summary>
        public static bool RequiresSessionReset(string previousInstanceId, string newInstanceId) {
            // Ordinal comparison: ids differing only in case count as different instances and
            // force a reset.
            return !string.IsNullOrWhiteSpace(previousInstanceId)
                && !string.Equals(previousInstanceId, newInstanceId, StringComparison.Ordinal);
        }
    }
}
