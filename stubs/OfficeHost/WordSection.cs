using System.Collections.Generic;
using System.Linq;

namespace OfficeHost
{
    /// <summary>What a section keeps: its page setup and its headers and footers (primary 1, first page 2, even pages 3).
    /// A section ends at a section break ('\f' carrying this data) or at the end of the document.</summary>
    internal sealed class WordSectionData
    {
        internal WordSectionData(WordDocument document, WordPageSetup pageSetup)
        {
            PageSetup = pageSetup;
            for (int index = 1; index <= 3; index++)
            {
                Headers.Add(new WordHeaderFooter(document, index, true));
                Footers.Add(new WordHeaderFooter(document, index, false));
            }
        }

        internal WordPageSetup PageSetup { get; }

        internal List<WordHeaderFooter> Headers { get; } = new List<WordHeaderFooter>();

        internal List<WordHeaderFooter> Footers { get; } = new List<WordHeaderFooter>();
    }

    public sealed class WordSection
    {
        private readonly WordSectionData _data;

        internal WordSection(WordRange range, int index, WordSectionData data)
        {
            Range = range;
            Index = index;
            _data = data;
        }

        public WordRange Range { get; }

        public int Index { get; }

        public WordPageSetup PageSetup => _data.PageSetup;

        public OfficeCollection<WordHeaderFooter> Headers => _headersFooters(_data.Headers);

        public OfficeCollection<WordHeaderFooter> Footers => _headersFooters(_data.Footers);

        private static OfficeCollection<WordHeaderFooter> _headersFooters(List<WordHeaderFooter> list)
        {
            var collection = new OfficeCollection<WordHeaderFooter>();
            list.ForEach(headerFooter => collection.Add(headerFooter));
            return collection;
        }
    }

    /// <summary>A header or footer: a story of its own and the shapes anchored in it.</summary>
    public sealed class WordHeaderFooter
    {
        private readonly WordDocument _document;
        private readonly WordStory _story;

        internal WordHeaderFooter(WordDocument document, int index, bool header)
        {
            _document = document;
            Index = index;
            // wdPrimaryHeaderStory 7, wdFirstPageHeaderStory 10, wdEvenPagesHeaderStory 6; footers 9, 11, 8.
            _story = new WordStory(document, header ? new[] { 7, 10, 6 }[index - 1] : new[] { 9, 11, 8 }[index - 1], "\r");
        }

        public int Index { get; }

        /// <summary>
        /// Always true in this stub; in Word, the first-page and even-page headers and footers
        /// exist only while their page setup option is on.
        /// </summary>
        public bool Exists => true;

        public bool LinkToPrevious { get; set; } = true;

        public WordRange Range => _story.Range(0, _story.Text.Length);

        public WordShapes Shapes => new WordShapes(_document, _story);
    }

    public sealed class WordPageSetup
    {
        public int Orientation { get; set; }

        public double TopMargin { get; set; } = 72;

        public double BottomMargin { get; set; } = 72;

        public double LeftMargin { get; set; } = 72;

        public double RightMargin { get; set; } = 72;

        public double PageWidth { get; set; } = 612;

        public double PageHeight { get; set; } = 792;

        public int DifferentFirstPageHeaderFooter { get; set; }

        public int OddAndEvenPagesHeaderFooter { get; set; }

        public WordTextColumns TextColumns { get; } = new WordTextColumns();

        internal WordPageSetup Copy() => new WordPageSetup
        {
            Orientation = Orientation, TopMargin = TopMargin, BottomMargin = BottomMargin, LeftMargin = LeftMargin,
            RightMargin = RightMargin, PageWidth = PageWidth, PageHeight = PageHeight,
        };
    }

    public sealed class WordTextColumns
    {
        public int Count { get; private set; } = 1;

        public void SetCount(int numColumns) => Count = numColumns;
    }

    public sealed partial class WordDocument
    {
        private WordSectionData _lastSection;

        private WordSectionData LastSection => _lastSection ??= new WordSectionData(this, new WordPageSetup());

        /// <summary>Sections split after each section break.</summary>
        public OfficeCollection<WordSection> Sections
        {
            get
            {
                var sections = new OfficeCollection<WordSection>();
                int start = 0;
                for (int i = 0; i < Main.Text.Length; i++)
                {
                    if (Main.Formats[i].TryGetValue("Section", out var data))
                    {
                        sections.Add(new WordSection(Main.Range(start, i + 1), sections.Count + 1, (WordSectionData)data));
                        start = i + 1;
                    }
                }

                sections.Add(new WordSection(Main.Range(start, Main.Text.Length), sections.Count + 1, LastSection));
                return sections;
            }
        }

        public WordPageSetup PageSetup => Sections[1].PageSetup;

        /// <summary>A page break (7) is a '\f'; a section break (2-5) is a '\f' that ends a section with a copy of the
        /// page setup of the section it splits.</summary>
        internal void InsertBreak(WordRange range, int type)
        {
            var at = range.Duplicate.Collapsed(true);
            var split = Sections.Cast<WordSection>().First(s => s.Range.End > at.Start || s.Index == Sections.Count);
            at.Text = "\f";
            if (type >= 2 && type <= 5)
                Main.SetFormat(at.Start, at.End, "Section", new WordSectionData(this, split.PageSetup.Copy()));
        }
    }
}
