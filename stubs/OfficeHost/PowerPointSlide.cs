using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace OfficeHost
{
    /// <summary>A presentation's slides in order. A slide put in at a place joins the section of the slide before it
    /// (at the start: of the slide after it).</summary>
    public sealed class PowerPointSlides : OfficeCollection<PowerPointSlide>
    {
        private readonly PowerPointPresentation _presentation;

        internal PowerPointSlides(PowerPointPresentation presentation) => _presentation = presentation;

        /// <summary>A new slide at index with empty copies of the layout's placeholders.</summary>
        public PowerPointSlide AddSlide(int index, PowerPointCustomLayout customLayout)
        {
            var slide = new PowerPointSlide(_presentation, customLayout);
            foreach (PowerPointShape placeholder in customLayout.Shapes)
                slide.Shapes.Put(PowerPointFile.ReadShape(PowerPointFile.Write(placeholder)));
            return Insert(index, slide);
        }

        /// <summary>Slides SlideStart..SlideEnd (-1: the last) of a saved presentation, after slide Index (0: first).
        /// Answers how many were put in.</summary>
        public int InsertFromFile(string fileName, int index, int slideStart = 1, int slideEnd = -1)
        {
            var saved = PowerPointFile.Load(fileName).Elements("slide").ToList();
            int last = slideEnd < 0 ? saved.Count : slideEnd;
            for (int number = slideStart; number <= last; number++)
                PowerPointFile.ReadSlide(_presentation, saved[number - 1], index + 1 + number - slideStart);
            return last - slideStart + 1;
        }

        /// <summary>The copied slide, after the last one.</summary>
        public PowerPointSlide Paste() =>
            PowerPointFile.ReadSlide(_presentation, _presentation.Application.Clipboard, Count + 1);

        internal PowerPointSlide Insert(int index, PowerPointSlide slide)
        {
            Items.Insert(index - 1, slide);
            var neighbour = index > 1 ? Items[index - 2] : Items.ElementAtOrDefault(index);
            slide.Section = neighbour?.Section;
            return slide;
        }

        internal int IndexOf(PowerPointSlide slide) => Items.IndexOf(slide) + 1;

        internal void Remove(PowerPointSlide slide) => Items.Remove(slide);
    }

    public sealed class PowerPointSlide
    {
        private readonly PowerPointPresentation _presentation;

        internal PowerPointSlide(PowerPointPresentation presentation, PowerPointCustomLayout customLayout)
        {
            _presentation = presentation;
            CustomLayout = customLayout;
            Name = presentation.NextSlideName();
        }

        internal PowerPointSection Section;

        public string Name { get; set; }

        public int SlideIndex => _presentation.Slides.IndexOf(this);

        public PowerPointCustomLayout CustomLayout { get; set; }

        public PowerPointDesign Design => CustomLayout.Design;

        public PowerPointShapes Shapes { get; } = new PowerPointShapes();

        public PowerPointNotesPage NotesPage { get; } = new PowerPointNotesPage();

        public PowerPointSlideShowTransition SlideShowTransition { get; } = new PowerPointSlideShowTransition();

        public void MoveTo(int toPos)
        {
            _presentation.Slides.Remove(this);
            _presentation.Slides.Insert(toPos, this);
        }

        public void Copy() => _presentation.Application.Clipboard = PowerPointFile.Write(this);

        /// <summary>Drawing the slide is PowerPoint's work: the picture written is blank, of the size asked (by
        /// default the slide's size in points).</summary>
        public void Export(string fileName, string filterName, int scaleWidth = 0, int scaleHeight = 0)
        {
            int width = scaleWidth > 0 ? scaleWidth : (int)_presentation.PageSetup.SlideWidth;
            int height = scaleHeight > 0 ? scaleHeight : (int)_presentation.PageSetup.SlideHeight;
            using (var picture = new Bitmap(width, height))
                picture.Save(fileName, ImageFormat.Png);
        }
    }

    public sealed class PowerPointSlideShowTransition
    {
        public PowerPointTriState Hidden { get; set; } = false;
    }

    /// <summary>An MsoTriState property: set from a bool or an int as COM converts them, read as the int Office
    /// gives (msoTrue = -1, msoFalse = 0).</summary>
    public struct PowerPointTriState
    {
        private readonly int _value;

        private PowerPointTriState(int value) => _value = value;

        public static implicit operator PowerPointTriState(bool value) => new PowerPointTriState(value ? -1 : 0);

        public static implicit operator PowerPointTriState(int value) => new PowerPointTriState(value);

        public static implicit operator int(PowerPointTriState value) => value._value;
    }

    /// <summary>The notes page: placeholder 1 is the slide image, placeholder 2 the notes text.</summary>
    public sealed class PowerPointNotesPage
    {
        public PowerPointNotesPage()
        {
            Shapes.Put(PowerPointShape.Placeholder("Slide Image Placeholder 1", 1, 72, 54, 396, 223, text: false));
            Shapes.Put(PowerPointShape.Placeholder("Notes Placeholder 2", 2, 54, 292, 432, 262, text: true));
        }

        public PowerPointShapes Shapes { get; } = new PowerPointShapes();
    }

    /// <summary>Sections: each slide belongs to one, or to none while the presentation has none.</summary>
    public sealed class PowerPointSections
    {
        private readonly PowerPointPresentation _presentation;
        private readonly List<PowerPointSection> _sections = new List<PowerPointSection>();

        internal PowerPointSections(PowerPointPresentation presentation) => _presentation = presentation;

        public int Count => _sections.Count;

        public string Name(int sectionIndex) => _sections[sectionIndex - 1].Name;

        /// <summary>-1 for a section without slides.</summary>
        public int FirstSlide(int sectionIndex) =>
            _slides(_sections[sectionIndex - 1]).FirstOrDefault()?.SlideIndex ?? -1;

        public int SlidesCount(int sectionIndex) => _slides(_sections[sectionIndex - 1]).Count;

        /// <summary>The new section takes the slides from slideIndex to the end of their section; the first section
        /// added before a later slide leaves the earlier ones in a "Default Section".</summary>
        public int AddBeforeSlide(int slideIndex, string sectionName)
        {
            var slide = _presentation.Slides[slideIndex];
            if (_sections.Count == 0 && slideIndex > 1)
            {
                _sections.Add(new PowerPointSection { Name = "Default Section" });
                foreach (PowerPointSlide each in _presentation.Slides)
                    each.Section = _sections[0];
            }

            var old = slide.Section;
            var section = new PowerPointSection { Name = sectionName };
            _sections.Insert(_sections.IndexOf(old) + 1, section);
            for (int i = slideIndex; i <= _presentation.Slides.Count && _presentation.Slides[i].Section == old; i++)
                _presentation.Slides[i].Section = section;
            return _sections.IndexOf(section) + 1;
        }

        public void Rename(int sectionIndex, string sectionName) => _sections[sectionIndex - 1].Name = sectionName;

        /// <summary>Slides kept join the section before (for the first section: the one after).</summary>
        public void Delete(int sectionIndex, bool deleteSlides)
        {
            var section = _sections[sectionIndex - 1];
            _sections.RemoveAt(sectionIndex - 1);
            var into = sectionIndex > 1 ? _sections[sectionIndex - 2] : _sections.FirstOrDefault();
            foreach (var slide in _slides(section))
            {
                if (deleteSlides)
                    _presentation.Slides.Remove(slide);
                else
                    slide.Section = into;
            }
        }

        private List<PowerPointSlide> _slides(PowerPointSection section) =>
            _presentation.Slides.Cast<PowerPointSlide>().Where(slide => slide.Section == section).ToList();
    }

    public sealed class PowerPointSection
    {
        public string Name { get; set; }
    }
}
