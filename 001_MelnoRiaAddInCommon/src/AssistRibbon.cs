/*
 * Builds the ribbon XML: one tab with a single large toggle whose onLoad, getPressed and onAction
 * attributes name callbacks in AddInConnectBase.
 */
namespace MelnoRia.AddIn.Common
{
    /// <summary>
    /// Standalone ribbon toggle.
    /// </summary>
    public static class AssistRibbon
    {
        /// <summary>
        /// Shared with AddInConnectBase.InvalidateRibbon, which refreshes the button by this id.
        /// </summary>
        public const string ToggleControlId = "MelnoRiaToggle";

        /// <summary>
        /// Both parameters are ignored; every host and ribbon id get the same markup.
        /// </summary>
        public static string GetXml(string hostKind, string ribbonId)
        {
            return
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                "<customUI xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\" onLoad=\"OnRibbonLoad\">" +
                "<ribbon><tabs>" +
                "<tab id=\"MelnoRiaTab\" label=\"GARVARIO\">" +
                "<group id=\"MelnoRiaGroup\" label=\"Assist\">" +
                "<toggleButton id=\"" + ToggleControlId + "\" label=\"Assist\" screentip=\"MelnoRia\" " +
                "supertip=\"Show or hide the MelnoRia pane.\" size=\"large\" imageMso=\"ChatRoom\" " +
                "getPressed=\"GetAssistPanePressed\" onAction=\"OnToggleAssistPane\" />" +
                "</group></tab></tabs></ribbon></customUI>";
        }
    }
}
