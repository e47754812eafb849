using System;
using System.IO;
using MelnoRia.Core.Logging;

namespace MelnoRia.AddIn.Common
{
    /// <summary>
    /// The user's shown/hidden choice for the pane, kept per user beside env.txt so it survives a
    /// restart of the host.
    /// </summary>
    internal static class PaneVisibilityStore
    {
        public static bool Load(bool defaultVisible)
        {
            try
            {
                var path = FilePath();
                // Nothing saved yet, or a file that does not hold true/false, gives the default.
                if (File.Exists(path) && bool.TryParse(File.ReadAllText(path).Trim(), out var visible))
                    return visible;
            }
            catch
            {
                // Unreadable file: the default applies.
            }

            return defaultVisible;
        }

        public static void Save(bool visible)
        {
            try
            {
                File.WriteAllText(FilePath(), visible ? "true" : "false");
            }
            catch (Exception ex)
            {
                // The choice still applies to this session; only its persistence is lost.
                SupportLog.Warn("pane", "PaneVisibilityStore.Save failed: " + ex.Message);
            }
        }

        private static string FilePath() =>
            Path.Combine(Path.GetDirectoryName(PaneBridge.EnvFilePath()), "pane-visible.txt");
    }
}
