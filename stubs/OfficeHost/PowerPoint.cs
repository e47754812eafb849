using System.IO;
using System.Xml.Linq;

namespace OfficeHost
{
    /// <summary>PowerPoint with one open presentation of two slides in one window. The window opened last is the
    /// active one. Presentations are plain data (PowerPointSlide.cs, PowerPointShape.cs, PowerPointMaster.cs,
    /// PowerPointTable.cs, PowerPointChart.cs); files are the stand-in's own XML (PowerPointFile.cs).</summary>
    public sealed class PowerPointApplication
    {
        private int _untitled;

        public PowerPointApplication()
        {
            Presentations = new PowerPointPresentations(this);
            var presentation = Presentations.Add(new PowerPointPresentation(this, NextName()));
            var layout = presentation.SlideMaster.CustomLayouts[2];
            _addSlide(presentation, layout, "Quarterly review", "Sales grew by twelve percent.");
            _addSlide(presentation, layout, "Next steps", "Open two new regions.");
            Windows.Add(new PowerPointWindow(presentation));
        }

        public string Name => "Microsoft PowerPoint";

        public PowerPointPresentations Presentations { get; }

        public OfficeCollection<PowerPointWindow> Windows { get; } = new OfficeCollection<PowerPointWindow>();

        public PowerPointWindow ActiveWindow => Windows[Windows.Count];

        public PowerPointPresentation ActivePresentation => ActiveWindow.Presentation;

        /// <summary>What Slide.Copy put on the clipboard: the slide as it is saved.</summary>
        internal XElement Clipboard;

        internal string NextName() => "Presentation" + ++_untitled;

        private static void _addSlide(PowerPointPresentation presentation, PowerPointCustomLayout layout, string title, string body)
        {
            var slide = presentation.Slides.AddSlide(presentation.Slides.Count + 1, layout);
            slide.Shapes[1].TextFrame.TextRange.Text = title;
            slide.Shapes[2].TextFrame.TextRange.Text = body;
        }
    }

    public sealed class PowerPointWindow
    {
        public PowerPointWindow(PowerPointPresentation presentation)
        {
            Presentation = presentation;
            View = new PowerPointView { Slide = presentation.Slides.Count > 0 ? presentation.Slides[1] : null };
        }

        public int Hwnd { get; } = Hwnds.Next();

        public string Caption => Presentation.Name;

        public PowerPointPresentation Presentation { get; }

        public PowerPointView View { get; }
    }

    public sealed class PowerPointView
    {
        public PowerPointSlide Slide { get; set; }
    }

    /// <summary>The open presentations: new ones, ones opened from a file, and closing them.</summary>
    public sealed class PowerPointPresentations : OfficeCollection<PowerPointPresentation>
    {
        private readonly PowerPointApplication _application;

        internal PowerPointPresentations(PowerPointApplication application) => _application = application;

        /// <summary>A new empty presentation; WithWindow msoFalse keeps it out of the windows.</summary>
        public PowerPointPresentation Add(bool withWindow) =>
            _show(Add(new PowerPointPresentation(_application, _application.NextName())), withWindow);

        /// <summary>ReadOnly, Untitled and WithWindow are MsoTriState (-1 true); an untitled copy gets a new name
        /// and no file.</summary>
        public PowerPointPresentation Open(string fileName, int readOnly = 0, int untitled = 0, int withWindow = -1)
        {
            var presentation = PowerPointFile.Open(_application, fileName,
                untitled != 0 ? _application.NextName() : Path.GetFileName(fileName));
            if (untitled == 0)
                presentation.FullName = Path.GetFullPath(fileName);
            return _show(Add(presentation), withWindow != 0);
        }

        internal void Remove(PowerPointPresentation presentation) => Items.Remove(presentation);

        private PowerPointPresentation _show(PowerPointPresentation presentation, bool withWindow)
        {
            if (withWindow)
                _application.Windows.Add(new PowerPointWindow(presentation));
            return presentation;
        }
    }

    public sealed class PowerPointPresentation
    {
        private int _slideNumber;

        public PowerPointPresentation(PowerPointApplication application, string name)
        {
            Application = application;
            Name = name;
            FullName = name;
            Slides = new PowerPointSlides(this);
            SectionProperties = new PowerPointSections(this);
            Designs.Add(PowerPointDesign.Office());
        }

        public PowerPointApplication Application { get; }

        public string Name { get; }

        public string FullName { get; internal set; }

        public PowerPointSlides Slides { get; }

        public OfficeCollection<PowerPointDesign> Designs { get; } = new OfficeCollection<PowerPointDesign>();

        public PowerPointMaster SlideMaster => Designs[1].SlideMaster;

        public PowerPointPageSetup PageSetup { get; } = new PowerPointPageSetup();

        public PowerPointSections SectionProperties { get; }

        public void SaveCopyAs(string fileName) => PowerPointFile.Save(this, fileName);

        /// <summary>The design saved in the template file replaces this presentation's design name and theme.</summary>
        public void ApplyTemplate(string fileName) => PowerPointFile.ApplyDesign(this, fileName);

        public void Close() => Application.Presentations.Remove(this);

        internal string NextSlideName() => "Slide" + ++_slideNumber;
    }

    /// <summary>Slide size in points (16:9 by default).</summary>
    public sealed class PowerPointPageSetup
    {
        public float SlideWidth { get; set; } = 960f;

        public float SlideHeight { get; set; } = 540f;
    }
}
