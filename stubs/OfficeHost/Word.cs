namespace OfficeHost
{
    /// <summary>Word with one open document in one window.</summary>
    public sealed class WordApplication
    {
        public WordApplication()
        {
            var document = Documents.Add(new WordDocument(this, "Document1",
                "Quarterly report", "Sales grew by twelve percent in the third quarter."));
            Windows.Add(new WordWindow(document));
        }

        public string Name => "Microsoft Word";

        public OfficeCollection<WordDocument> Documents { get; } = new OfficeCollection<WordDocument>();

        public OfficeCollection<WordWindow> Windows { get; } = new OfficeCollection<WordWindow>();

        public WordWindow ActiveWindow => Windows[1];

        public WordDocument ActiveDocument => ActiveWindow.Document;

        public WordRange Selection => ActiveWindow.Selection;
    }

    public sealed class WordWindow
    {
        public WordWindow(WordDocument document)
        {
            Document = document;
            Selection = new WordRange(document, 0, 0);
        }

        public int Hwnd { get; } = Hwnds.Next();

        public string Caption => Document.Name;

        public WordDocument Document { get; }

        public WordRange Selection { get; }
    }

    /// <summary>A document is its text: paragraphs each ending in '\r', as Word stores them.</summary>
    public sealed class WordDocument
    {
        internal string Text;

        public WordDocument(WordApplication application, string name, params string[] paragraphs)
        {
            Application = application;
            Name = name;
            Text = string.Join("\r", paragraphs) + "\r";
        }

        public WordApplication Application { get; }

        public string Name { get; }

        /// <summary>An unsaved document's full name is its name.</summary>
        public string FullName => Name;

        public bool TrackRevisions { get; set; }

        public bool ShowRevisions { get; set; } = true;

        public WordRange Content => new WordRange(this, 0, Text.Length);

        public OfficeCollection<WordParagraph> Paragraphs
        {
            get
            {
                var paragraphs = new OfficeCollection<WordParagraph>();
                int start = 0;
                for (int end = Text.IndexOf('\r'); end >= 0; end = Text.IndexOf('\r', start))
                {
                    paragraphs.Add(new WordParagraph(new WordRange(this, start, end + 1)));
                    start = end + 1;
                }

                return paragraphs;
            }
        }

        /// <summary>One section spanning the whole document.</summary>
        public OfficeCollection<WordSection> Sections => new OfficeCollection<WordSection> { new WordSection(Content) };

        public OfficeCollection<object> Tables { get; } = new OfficeCollection<object>();

        public OfficeCollection<object> Revisions { get; } = new OfficeCollection<object>();

        public OfficeCollection<object> InlineShapes { get; } = new OfficeCollection<object>();

        public OfficeCollection<object> Shapes { get; } = new OfficeCollection<object>();

        public OfficeCollection<object> Comments { get; } = new OfficeCollection<object>();

        public OfficeCollection<object> Footnotes { get; } = new OfficeCollection<object>();

        public OfficeCollection<object> Fields { get; } = new OfficeCollection<object>();

        public OfficeCollection<object> Bookmarks { get; } = new OfficeCollection<object>();

        public OfficeCollection<object> Hyperlinks { get; } = new OfficeCollection<object>();

        public OfficeCollection<object> ContentControls { get; } = new OfficeCollection<object>();
    }

    public sealed class WordParagraph
    {
        public WordParagraph(WordRange range)
        {
            Range = range;
        }

        public WordRange Range { get; }

        /// <summary>wdOutlineLevelBodyText.</summary>
        public int OutlineLevel { get; set; } = 10;
    }

    public sealed class WordSection
    {
        public WordSection(WordRange range)
        {
            Range = range;
        }

        public WordRange Range { get; }
    }

    /// <summary>A span [Start, End) of the document's text.</summary>
    public sealed class WordRange
    {
        private readonly WordDocument _document;

        public WordRange(WordDocument document, int start, int end)
        {
            _document = document;
            Start = start;
            End = end;
        }

        public int Start { get; }

        public int End { get; }

        public string Text => _document.Text.Substring(Start, End - Start);

        public WordDocument Document => _document;
    }
}
