namespace MelnoRia.AddIn.Common {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// The embedded renderer's initialization policy: per-process user
    /// data folders, HRESULT classification and orphan-folder rules.
    /// </summary>
    internal static class WebView2InitDecision {
        /// <summary>
        /// HRESULT for "instance already running with a different user data folder".
        /// </summary>
        public const int InvalidStateHResult = unchecked((int)0x8007139F);
        /// <summary>
        /// Total attempts including the first, so at most two retries follow a failed first call.
        /// </summary>
        public const int MaxEnsureAttempts = 3;

        /// <summary>
        /// One folder per add-in host process; WebView2 keeps a process-global
        /// browser PID and rejects sharing a folder across processes.
        /// </summary>
        public static string UserDataFolder(string localAppData, int processId) {
            if (string.IsNullOrWhiteSpace(localAppData)) {
                throw new ArgumentException("localAppData is required", "localAppData");
            }
            if (processId <= 0) {
                throw new ArgumentOutOfRangeException("processId");
            }
            // For example, process 4321 gets localAppData\MelnoRia\WebView2\4321; invariant
            // culture keeps the digits plain whatever the user's locale.
            return Path.Combine(localAppData, "MelnoRia", "WebView2", processId.ToString(CultureInfo.InvariantCulture));
        }

        public static bool IsInvalidState(int hresult) {
            return hresult == InvalidStateHResult;
        }

        /// <summary>
        /// Only INVALID_STATE is retryable, and only within the bounded budget.
        /// </summary>
        public static bool ShouldRetryEnsure(int attempt, int hresult) {
            // Attempts count from 1; zero or less is a caller error, not a "don't retry".
            if (attempt < 1) {
                throw new ArgumentOutOfRangeException("attempt");
            }
            // With a budget of 3, attempts 1 and 2 may retry on INVALID_STATE and attempt 3 never
            // does.
            return attempt < MaxEnsureAttempts && IsInvalidState(hresult);
        }

        /// <summary>
        /// True for folders automatic cleanup may remove: numeric process-id
        /// names (decimal only) that no longer name a live process. Never
        /// cleans up the folders of running sibling instances.
        /// </summary>
        public static bool IsOrphanProcessFolder(string folderName, ISet<int> runningProcessIds) {
            if (runningProcessIds == null) {
                throw new ArgumentNullException("runningProcessIds");
            }
            int pid;
            // NumberStyles.None refuses signs, spaces, separators and hex, so "+12", " 12" and
            // "0x1F" are not orphans; "0" also fails the pid check.
            if (!int.TryParse(folderName, NumberStyles.None, CultureInfo.InvariantCulture, out pid) || pid <= 0) {
                return false;
            }
            // A folder is kept whenever its pid is in the running set, even if that pid now
            // belongs to an unrelated process.
            return !runningProcessIds.Contains(pid);
        }
    }
}
