/*
 * Builds the default design of a new presentation with four layouts, where PowerPoint's Office
 * Theme gives eleven, among them Section Header, Two Content and Comparison.
 */
using System.Linq;

namespace OfficeHost
{
    /// <summary>A design: a slide master with its layouts and theme.</summary>
    public sealed class PowerPointDesign
    {
        public string Name { get; set; }

        public PowerPointMaster SlideMaster { get; } = new PowerPointMaster();

        /// <summary>The Office Theme design of a new presentation: four layouts, the theme's colours (as OLE
        /// colours: red in the low byte) and fonts.</summary>
        internal static PowerPointDesign Office()
        {
            var design = new PowerPointDesign { Name = "Office Theme" };
            var master = design.SlideMaster;
            master.Name = "Office Theme";
            // This master holds only title and text placeholders, while PowerPoint's also holds
            // date, footer and slide-number placeholders.
            master.Shapes.Put(_title("Title Placeholder 1", 1));
            master.Shapes.Put(_body("Text Placeholder 2"));
            design._layout("Title Slide",
                PowerPointShape.Placeholder("Title 1", 3, 120, 88, 720, 188, text: true),
                PowerPointShape.Placeholder("Subtitle 2", 4, 120, 283, 720, 130, text: true));
            design._layout("Title and Content", _title("Title 1", 1), _body("Content Placeholder 2"));
            design._layout("Title Only", _title("Title 1", 1));
            design._layout("Blank");
            master.Theme.ThemeColorScheme.Set(0x000000, 0xFFFFFF, 0x6A5444, 0xE6E6E7, 0xC47244, 0x317DED, 0xA5A5A5, 0x00C0FF, 0xD59B5B, 0x47AD70, 0xC16305, 0x724F95);
            // Each scheme gets one Latin font, so only index 1 exists here, while PowerPoint's
            // theme fonts hold Latin, East Asian and complex-script entries.
            master.Theme.ThemeFontScheme.MajorFont.Add(new PowerPointThemeFont { Name = "Calibri Light" });
            master.Theme.ThemeFontScheme.MinorFont.Add(new PowerPointThemeFont { Name = "Calibri" });
            return design;
        }

        private void _layout(string name, params PowerPointShape[] placeholders)
        {
            var layout = SlideMaster.CustomLayouts.Add(new PowerPointCustomLayout(this) { Name = name });
            foreach (var placeholder in placeholders)
                layout.Shapes.Put(placeholder);
        }

        private static PowerPointShape _title(string name, int type) =>
            PowerPointShape.Placeholder(name, type, 66, 29, 828, 105, text: true);

        private static PowerPointShape _body(string name) =>
            PowerPointShape.Placeholder(name, 2, 66, 144, 828, 343, text: true);
    }

    public sealed class PowerPointMaster
    {
        public string Name { get; set; }

        public PowerPointShapes Shapes { get; } = new PowerPointShapes();

        public OfficeCollection<PowerPointCustomLayout> CustomLayouts { get; } = new OfficeCollection<PowerPointCustomLayout>();

        public PowerPointTheme Theme { get; } = new PowerPointTheme();
    }

    public sealed class PowerPointCustomLayout
    {
        internal PowerPointCustomLayout(PowerPointDesign design) => Design = design;

        public string Name { get; set; }

        public PowerPointDesign Design { get; }

        public PowerPointShapes Shapes { get; } = new PowerPointShapes();
    }

    public sealed class PowerPointTheme
    {
        public PowerPointThemeColorScheme ThemeColorScheme { get; } = new PowerPointThemeColorScheme();

        public PowerPointThemeFontScheme ThemeFontScheme { get; } = new PowerPointThemeFontScheme();
    }

    /// <summary>The twelve theme colours by MsoThemeColorSchemeIndex: dark 1, light 1, dark 2, light 2, accents 1-6,
    /// hyperlink, followed hyperlink.</summary>
    public sealed class PowerPointThemeColorScheme
    {
        private PowerPointThemeColor[] _colors = new PowerPointThemeColor[0];

        public PowerPointThemeColor Colors(int index) => _colors[index - 1];

        internal int[] Values => _colors.Select(color => color.RGB).ToArray();

        internal void Set(params int[] rgb) => _colors = rgb.Select(value => new PowerPointThemeColor { RGB = value }).ToArray();
    }

    public sealed class PowerPointThemeColor
    {
        public int RGB { get; set; }
    }

    public sealed class PowerPointThemeFontScheme
    {
        public OfficeCollection<PowerPointThemeFont> MajorFont { get; } = new OfficeCollection<PowerPointThemeFont>();

        public OfficeCollection<PowerPointThemeFont> MinorFont { get; } = new OfficeCollection<PowerPointThemeFont>();
    }

    public sealed class PowerPointThemeFont
    {
        public string Name { get; set; }
    }
}
