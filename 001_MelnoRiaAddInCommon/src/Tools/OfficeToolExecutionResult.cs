using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// Result of a Tier-2 tool execution.
    /// </summary>
    public sealed class OfficeToolExecutionResult
    {
        public bool   Success { get; set; }
        public string Error   { get; set; }
        public bool   IsPreview { get; set; }
        /// <summary>
        /// Only set by callers; none of the factories here request confirmation, so ConfirmReason
        /// stays null unless set alongside.
        /// </summary>
        public bool   RequiresPaneConfirm { get; set; }
        public string? ConfirmReason { get; set; }

        /// <summary>Free-form summary returned to the model / shown to the user.</summary>
        public string Data { get; set; } = "";

        /// <summary>
        /// Paths to output files produced by the tool. May be empty for tools that only
        /// return text.
        /// </summary>
        public List<string> ArtifactPaths { get; } = new();

        /// <summary>
        /// Leaves Error unset and IsPreview false, so callers check Success rather than testing
        /// Error for null.
        /// </summary>
        public static OfficeToolExecutionResult Ok(string data) => new() { Success = true, Data = data };

        /// <summary>
        /// Preview result: the change was computed but not applied. Data holds the description
        /// of the change.
        /// </summary>
        public static OfficeToolExecutionResult Preview(string data) => new()
        {
            Success  = true,
            Data     = "preview only — nothing changed\n" + data,
            IsPreview = true,
        };
        /// <summary>
        /// Data is reset to empty so a failed run never carries a summary; ArtifactPaths stays
        /// empty too.
        /// </summary>
        public static OfficeToolExecutionResult Fail(string error)                => new() { Success = false, Error = error, Data = "" };
    }
}
