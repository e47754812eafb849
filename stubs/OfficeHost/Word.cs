using System;
using System.Collections.Generic;
using System.Linq;

namespace OfficeHost
{
    /// <summary>Word with one open document in one window.</summary>
    public sealed class WordApplication
    {
        public WordApplication()
        {
            Documents = new WordDocuments(this);
            var document = Documents.Add(new WordDocument(this, "Document1",
                "Quarterly report", "Sales grew by twelve percent in the third quarter."));
            Windows.Add(new WordWindow(document));
        }

        public string Name => "Microsoft Word";

        public WordDocuments Documents { get; }

        public WordWindows Windows { get; } = new WordWindows();

        public WordWindow ActiveWindow => Windows[1];

        public WordDocument ActiveDocument => ActiveWindow.Document;

        public WordSelection Selection => ActiveWindow.Selection;

        public bool ScreenUpdating { get; set; } = true;

        public WordUndoRecord UndoRecord { get; } = new WordUndoRecord();

        /// <summary>
        /// No comparison is computed here: when the texts differ, the result holds the original text as one tracked
        /// deletion followed by the revised text as one tracked insertion.
        /// </summary>
        public WordDocument CompareDocuments(WordDocument originalDocument, WordDocument revisedDocument, params object[] options)
        {
            var result = Documents.Add(new WordDocument(this, "Compare Result " + Documents.Count));
            string before = originalDocument.Main.Text, after = revisedDocument.Main.Text;
            if (before != after)
            {
                result.Main.Replace(0, result.Main.Text.Length, before + after, null);
                result.AddRevision(2, 0, before.Length);
                result.AddRevision(1, before.Length, before.Length + after.Length - 1);
            }
            else
            {
                result.Main.Replace(0, result.Main.Text.Length, after, null);
            }

            Windows.Add(new WordWindow(result));
            return result;
        }
    }

    /// <summary>Application.UndoRecord: the custom records written, each a name that one Undo would take back.</summary>
    public sealed class WordUndoRecord
    {
        public List<string> Records { get; } = new List<string>();

        public bool IsRecordingCustomRecord { get; private set; }

        private string CustomRecordName { get; set; } = "";

        public void StartCustomRecord(string name = "")
        {
            IsRecordingCustomRecord = true;
            CustomRecordName = name;
        }

        public void EndCustomRecord()
        {
            if (IsRecordingCustomRecord)
                Records.Add(CustomRecordName);
            IsRecordingCustomRecord = false;
            CustomRecordName = "";
        }
    }

    public sealed class WordWindows : OfficeCollection<WordWindow>
    {
        internal void Close(WordDocument document) => Items.RemoveAll(w => w.Document == document);
    }

    public sealed class WordWindow
    {
        public WordWindow(WordDocument document)
        {
            Document = document;
            Selection = new WordSelection(document.Content.Collapsed(true));
        }

        public int Hwnd { get; } = Hwnds.Next();

        public string Caption => Document.Name;

        public WordDocument Document { get; }

        public WordSelection Selection { get; }
    }

    /// <summary>The window's selection: a live range of the main text.</summary>
    public sealed class WordSelection
    {
        internal WordSelection(WordRange range)
        {
            Range = range;
        }

        public WordRange Range { get; }

        public int Start => Range.Start;

        public int End => Range.End;

        public string Text => Range.Text;

        public WordFields Fields => Range.Fields;

        public void SetRange(int start, int end) => Range.SetRange(start, end);
    }

    /// <summary>A document is its main story (paragraphs each ending in '\r', as Word stores them) and the parts that
    /// point into it: tables, revisions, comments and the rest, each anchored on a live range.</summary>
    public sealed partial class WordDocument
    {
        internal readonly WordStory Main;
        internal readonly List<WordTable> TableList = new List<WordTable>();

        public WordDocument(WordApplication application, string name, params string[] paragraphs)
        {
            Application = application;
            Name = name;
            Main = new WordStory(this, 1, string.Join("\r", paragraphs) + "\r");
        }

        public WordApplication Application { get; }

        public string Name { get; }

        /// <summary>An unsaved document's full name is its name.</summary>
        public string FullName => Name;

        public bool TrackRevisions { get; set; }

        public bool ShowRevisions { get; set; } = true;

        public WordRange Content => Main.Range(0, Main.Text.Length);

        public WordRange Range(object start = null, object end = null) =>
            Main.Range(Convert.ToInt32(start ?? 0), Convert.ToInt32(end ?? Main.Text.Length));

        public OfficeCollection<WordParagraph> Paragraphs => ParagraphsOf(Main, 0, Main.Text.Length);

        public WordStyles Styles { get; } = new WordStyles();

        public WordTables Tables => new WordTables(this, TableList.Where(t => t.Alive).OrderBy(t => t.Range.Start));

        internal OfficeCollection<WordParagraph> ParagraphsOf(WordStory story, int from, int to)
        {
            var paragraphs = new OfficeCollection<WordParagraph>();
            foreach (var (start, end) in story.ParagraphSpans(from, to))
                paragraphs.Add(new WordParagraph(story.Range(start, end)));
            return paragraphs;
        }

        internal void ApplyStyle(WordRange range, string name)
        {
            var style = Styles.Item(name);
            if (style.Type == 2)
                range.Story.SetFormat(range.Start, range.End, "CharacterStyle", style.NameLocal);
            else
                range.SetParagraphValue("Style", style.NameLocal);
        }

        /// <summary>
        /// Every text change goes through here. With TrackRevisions on, main text is not removed: it is marked as a
        /// deletion and the new text goes in after it, marked as an insertion; the writer then spans the new text. Text
        /// written without holding goes before every range that starts where it goes in.
        /// </summary>
        internal void Write(WordRange writer, int start, int end, string text, bool holding = true)
        {
            var story = writer.Story;
            // A story's last paragraph mark stays last: an insertion after it lands before it, a write over it keeps it.
            if (end == story.Text.Length && end > 0 && story.Text[end - 1] == '\r')
                end--;
            start = Math.Min(start, end);
            if (TrackRevisions && story == Main)
            {
                if (end > start)
                    AddRevision(2, start, end);
                start = end;
                writer.Move(end, end);
            }

            story.Replace(start, end, text, holding ? writer : null);
            writer.Move(start, start + text.Length);
            if (TrackRevisions && story == Main && text.Length > 0)
                AddRevision(1, start, start + text.Length);
            TableList.RemoveAll(t => !t.Alive);
        }
    }

    public sealed class WordParagraph
    {
        public WordParagraph(WordRange range)
        {
            Range = range;
        }

        public WordRange Range { get; }

        /// <summary>Set directly, else the style's (wdOutlineLevelBodyText = 10).</summary>
        public int OutlineLevel
        {
            get => Range.ParagraphFormat.OutlineLevel;
            set => Range.ParagraphFormat.OutlineLevel = value;
        }

        public WordParagraphFormat Format => Range.ParagraphFormat;

        /// <summary>The paragraph's style as the interop assembly spells the getter.</summary>
        public object get_Style() => Range.Style;
    }
}
