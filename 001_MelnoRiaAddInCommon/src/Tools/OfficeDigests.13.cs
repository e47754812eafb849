using System;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// Late-bound reads off the Office object model.
    /// </summary>
    internal static partial class OfficeDigests
    {
        /// <summary>
        /// Theme colours 1, 2, 3 and 5 plus the major and minor fonts off the
        /// presentation's slide master. Office speaks BGR OLE colours, so
        /// each value routes through <see cref="PowerPointBrand.OleRgbToHex"/>
        /// before the hue roles are named.
        /// </summary>
        public static bool TryReadTheme(object pres, out PowerPointBrandTheme theme)
        {
            // The out value must be assigned before the try, so a failed read still leaves theme
            // at its default when false is returned.
            theme = default;
            try
            {
                dynamic slideMaster = ((dynamic)pres).SlideMaster;
                dynamic colors = slideMaster.Theme.ThemeColorScheme;
                // Colors(i) is read late-bound on each call, and RGB is cast to int so the helper
                // receives a plain integer rather than a dynamic value.
                string hex(int i) => PowerPointBrand.OleRgbToHex((int)colors.Colors(i).RGB);
                dynamic fonts = slideMaster.Theme.ThemeFontScheme;
                // A null font name becomes an empty string rather than null.
                theme = PowerPointBrand.FromScheme(
                    hex(1), hex(2), hex(3), hex(5),
                    (string)(Convert.ToString(fonts.MajorFont.Item(1).Name) ?? ""),
                    (string)(Convert.ToString(fonts.MinorFont.Item(1).Name) ?? ""));
                return true;
            }
            catch { return false; }
        }
    }
}
