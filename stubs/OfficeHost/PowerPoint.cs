namespace OfficeHost
{
    /// <summary>PowerPoint with one open presentation of two slides in one window.</summary>
    public sealed class PowerPointApplication
    {
        public PowerPointApplication()
        {
            var presentation = Presentations.Add(new PowerPointPresentation(this, "Presentation1"));
            presentation.Slides.Add(new PowerPointSlide(1, "Quarterly review", "Sales grew by twelve percent."));
            presentation.Slides.Add(new PowerPointSlide(2, "Next steps", "Open two new regions."));
            Windows.Add(new PowerPointWindow(presentation));
        }

        public string Name => "Microsoft PowerPoint";

        public OfficeCollection<PowerPointPresentation> Presentations { get; } = new OfficeCollection<PowerPointPresentation>();

        public OfficeCollection<PowerPointWindow> Windows { get; } = new OfficeCollection<PowerPointWindow>();

        public PowerPointWindow ActiveWindow => Windows[1];

        public PowerPointPresentation ActivePresentation => ActiveWindow.Presentation;
    }

    public sealed class PowerPointWindow
    {
        public PowerPointWindow(PowerPointPresentation presentation)
        {
            Presentation = presentation;
            View = new PowerPointView { Slide = presentation.Slides[1] };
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

    public sealed class PowerPointPresentation
    {
        public PowerPointPresentation(PowerPointApplication application, string name)
        {
            Application = application;
            Name = name;
        }

        public PowerPointApplication Application { get; }

        public string Name { get; }

        public string FullName => Name;

        public OfficeCollection<PowerPointSlide> Slides { get; } = new OfficeCollection<PowerPointSlide>();
    }

    /// <summary>A slide with a title placeholder and a body placeholder.</summary>
    public sealed class PowerPointSlide
    {
        public PowerPointSlide(int index, string title, string body)
        {
            SlideIndex = index;
            Shapes.Add(new PowerPointShape("Title 1", 1, title));
            Shapes.Add(new PowerPointShape("Content Placeholder 2", 2, body));
        }

        public int SlideIndex { get; }

        public OfficeCollection<PowerPointShape> Shapes { get; } = new OfficeCollection<PowerPointShape>();
    }

    public sealed class PowerPointShape
    {
        public PowerPointShape(string name, int placeholderType, string text)
        {
            Name = name;
            PlaceholderFormat = new PowerPointPlaceholderFormat { Type = placeholderType };
            TextFrame = new PowerPointTextFrame { TextRange = new PowerPointTextRange { Text = text } };
        }

        public string Name { get; set; }

        /// <summary>msoTrue.</summary>
        public int HasTextFrame => -1;

        public PowerPointTextFrame TextFrame { get; }

        public PowerPointPlaceholderFormat PlaceholderFormat { get; }
    }

    public sealed class PowerPointPlaceholderFormat
    {
        /// <summary>ppPlaceholderTitle = 1, ppPlaceholderBody = 2.</summary>
        public int Type { get; set; }
    }

    public sealed class PowerPointTextFrame
    {
        public PowerPointTextRange TextRange { get; set; }
    }

    public sealed class PowerPointTextRange
    {
        public string Text { get; set; }
    }
}
