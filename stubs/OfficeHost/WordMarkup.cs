/*
 * Comments, notes, bookmarks, hyperlinks and content controls, each kept in a list on the document
 * and rebuilt as a new collection on every read; several arguments that Word honours are dropped
 * in this stub.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OfficeHost
{
    /// <summary>A comment: its scope in the main text and its own text; replies are comments on the same scope.</summary>
    public sealed class WordComment
    {
        private readonly WordDocument _document;
        private readonly WordRange _scope;
        private readonly WordStory _text;

        internal WordComment(WordDocument document, WordRange scope, string text, WordComment parent)
        {
            _document = document;
            _scope = scope;
            _text = new WordStory(document, 4, (text ?? "") + "\r");
            Ancestor = parent;
        }

        public WordRange Scope => _scope.Duplicate;

        public WordRange Range => _text.Range(0, _text.Text.Length);

        /// <summary>
        /// The stub takes the login name from the environment, whereas Word names a comment's
        /// author from its own UserName setting.
        /// </summary>
        public string Author { get; set; } = Environment.UserName;

        public DateTime Date { get; } = DateTime.Now;

        public bool Done { get; set; }

        internal WordComment Ancestor { get; }

        public WordComments Replies => new WordComments(_document, _document.CommentList.Where(c => c.Ancestor == this), this);

        public void Delete()
        {
            _document.CommentList.RemoveAll(c => c == this || c.Ancestor == this);
        }
    }

    public sealed class WordComments : OfficeCollection<WordComment>
    {
        private readonly WordDocument _document;
        private readonly WordComment _parent;

        internal WordComments(WordDocument document, IEnumerable<WordComment> comments, WordComment parent = null)
        {
            _document = document;
            _parent = parent;
            Items.AddRange(comments);
        }

        public WordComment Add(WordRange range, object text = null)
        {
            var comment = new WordComment(_document, (_parent?.Scope ?? range).Duplicate, Convert.ToString(text), _parent);
            _document.CommentList.Add(comment);
            return comment;
        }

        /// <summary>A reply to the comment these replies belong to.</summary>
        public WordComment Add(object text) => Add(_parent.Scope, text);
    }

    /// <summary>A footnote or endnote: a reference mark ('\u0002') in the main text and its own text.</summary>
    public sealed class WordNote
    {
        private readonly WordDocument _document;
        private readonly WordRange _reference;
        private readonly WordStory _text;

        internal WordNote(WordDocument document, WordRange reference, string text, bool endnote)
        {
            _document = document;
            _reference = reference;
            _text = new WordStory(document, endnote ? 3 : 2, (text ?? "") + "\r");
        }

        internal bool Alive => _reference.End > _reference.Start;

        public WordRange Reference => _reference.Duplicate;

        public WordRange Range => _text.Range(0, _text.Text.Length);

        /// <summary>Removes the reference mark, and with it the note.</summary>
        public void Delete() => _document.Main.Replace(_reference.Start, _reference.End, "", null);
    }

    public sealed class WordNotes : OfficeCollection<WordNote>
    {
        private readonly WordDocument _document;
        private readonly List<WordNote> _notes;
        private readonly bool _endnotes;

        internal WordNotes(WordDocument document, List<WordNote> notes, bool endnotes)
        {
            _document = document;
            _notes = notes;
            _endnotes = endnotes;
            notes.RemoveAll(n => !n.Alive);
            Items.AddRange(notes.OrderBy(n => n.Reference.Start));
        }

        public int StartingNumber
        {
            get => _endnotes ? _document.EndnoteStart : _document.FootnoteStart;
            set
            {
                if (_endnotes)
                    _document.EndnoteStart = value;
                else
                    _document.FootnoteStart = value;
            }
        }

        /// <summary>A reference mark at the range's start and a note holding the text.</summary>
        public WordNote Add(object range, object reference = null, object text = null)
        {
            // The reference argument is ignored here: the automatic mark is always written,
            // whereas Word puts a given custom mark in its place.
            var mark = ((WordRange)range).Duplicate.Collapsed(true);
            mark.Text = "\u0002";
            var note = new WordNote(_document, mark, text as string, _endnotes);
            _notes.Add(note);
            return note;
        }
    }

    public sealed class WordBookmark
    {
        private readonly WordDocument _document;
        private readonly WordRange _range;

        internal WordBookmark(WordDocument document, string name, WordRange range)
        {
            _document = document;
            Name = name;
            _range = range;
        }

        public string Name { get; }

        public WordRange Range => _range.Duplicate;

        public void Delete() => _document.BookmarkList.Remove(this);
    }

    /// <summary>Bookmarks sorted by name, as Word lists them.</summary>
    public sealed class WordBookmarks : OfficeCollection<WordBookmark>
    {
        private readonly WordDocument _document;

        internal WordBookmarks(WordDocument document)
        {
            _document = document;
            Items.AddRange(document.BookmarkList.OrderBy(b => b.Name, StringComparer.OrdinalIgnoreCase));
        }

        public bool Exists(string name) => Items.Any(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));

        public WordBookmark Item(object index) => index is int number ? this[number]
            : Items.FirstOrDefault(b => string.Equals(b.Name, Convert.ToString(index), StringComparison.OrdinalIgnoreCase))
              ?? throw new ArgumentException("The requested member of the collection does not exist.");

        public WordBookmark Add(string name, object range = null)
        {
            // No name check is made here, whereas Word refuses a bookmark name that contains
            // spaces or does not begin with a letter.
            Items.Where(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)).ToList().ForEach(b => b.Delete());
            var bookmark = new WordBookmark(_document, name, ((WordRange)range ?? _document.Application.Selection.Range).Duplicate);
            _document.BookmarkList.Add(bookmark);
            return bookmark;
        }
    }

    /// <summary>A hyperlink over a live range of text.</summary>
    public sealed class WordHyperlink
    {
        private readonly WordDocument _document;
        private readonly WordRange _range;

        internal WordHyperlink(WordDocument document, WordRange range)
        {
            _document = document;
            _range = range;
        }

        internal bool Alive => _range.End > _range.Start;

        public WordRange Range => _range.Duplicate;

        public string Address { get; set; } = "";

        public string SubAddress { get; set; } = "";

        public string TextToDisplay
        {
            get => _range.Text;
            set => _range.Text = value;
        }

        /// <summary>Removes the link; the text stays.</summary>
        public void Delete() => _document.HyperlinkList.Remove(this);
    }

    public sealed class WordHyperlinks : OfficeCollection<WordHyperlink>
    {
        private readonly WordDocument _document;

        internal WordHyperlinks(WordDocument document)
        {
            _document = document;
            document.HyperlinkList.RemoveAll(h => !h.Alive);
            Items.AddRange(document.HyperlinkList.OrderBy(h => h.Range.Start));
        }

        /// <summary>Links the anchor's text; a collapsed anchor gets the text to display (else the address) first.</summary>
        public WordHyperlink Add(WordRange anchor, object address = null, object subAddress = null, object screenTip = null, object textToDisplay = null)
        {
            // The screenTip argument is ignored in this stub, whereas Word stores it as the link's
            // ScreenTip.
            var range = anchor.Duplicate;
            string text = textToDisplay as string;
            if (range.End == range.Start || text != null)
                range.Text = text ?? (address as string) + (string.IsNullOrEmpty(subAddress as string) ? "" : "#" + subAddress);
            var link = new WordHyperlink(_document, range)
            {
                Address = address as string ?? "",
                SubAddress = subAddress as string ?? "",
            };
            _document.HyperlinkList.Add(link);
            return link;
        }
    }

    /// <summary>
    /// A content control around a live range: 0 rich text, 3 combo box, 4 drop-down list (its text is not written, an
    /// entry's Select shows that entry), 6 date, 8 check box.
    /// </summary>
    public sealed class WordContentControl
    {
        private readonly WordDocument _document;
        private readonly WordRange _range;
        private bool _checked;

        internal WordContentControl(WordDocument document, int type, WordRange range)
        {
            _document = document;
            Type = type;
            _range = range;
            DropdownListEntries = new WordDropdownEntries(this);
        }

        public int Type { get; }

        public string Title { get; set; } = "";

        public string Tag { get; set; } = "";

        public WordRange Range => _range;

        public WordDropdownEntries DropdownListEntries { get; }

        public bool Checked
        {
            get => Type == 8 ? _checked : throw new InvalidOperationException("This command is available only for check box content controls.");
            set => _checked = Type == 8 ? value : throw new InvalidOperationException("This command is available only for check box content controls.");
        }

        /// <summary>Removes the control; its contents go too when asked.</summary>
        public void Delete(bool deleteContents = false)
        {
            _document.ContentControlList.Remove(this);
            if (deleteContents)
                _range.Text = "";
        }

        internal void Show(string text) => _document.Write(_range, _range.Start, _range.End, text);
    }

    public sealed class WordDropdownEntries : OfficeCollection<WordDropdownEntry>
    {
        private readonly WordContentControl _control;

        internal WordDropdownEntries(WordContentControl control) => _control = control;

        /// <summary>
        /// The index argument is ignored and the entry always goes last, whereas Word inserts it at
        /// the given position.
        /// </summary>
        public WordDropdownEntry Add(string text, string value = "", object index = null) =>
            Add(new WordDropdownEntry(_control, text, value));
    }

    public sealed class WordDropdownEntry
    {
        private readonly WordContentControl _control;

        internal WordDropdownEntry(WordContentControl control, string text, string value)
        {
            _control = control;
            Text = text;
            Value = value;
        }

        public string Text { get; }

        public string Value { get; }

        public void Select() => _control.Show(Text);
    }

    public sealed class WordContentControls : OfficeCollection<WordContentControl>
    {
        private readonly WordDocument _document;

        internal WordContentControls(WordDocument document)
        {
            _document = document;
            Items.AddRange(document.ContentControlList.OrderBy(c => c.Range.Start));
        }

        public WordContentControl Add(int type = 0, object range = null)
        {
            var control = new WordContentControl(_document, type, ((WordRange)range ?? _document.Application.Selection.Range).Duplicate);
            _document.ContentControlList.Add(control);
            return control;
        }
    }

    public sealed partial class WordDocument
    {
        internal readonly List<WordComment> CommentList = new List<WordComment>();
        internal readonly List<WordNote> FootnoteList = new List<WordNote>();
        internal readonly List<WordNote> EndnoteList = new List<WordNote>();
        internal readonly List<WordBookmark> BookmarkList = new List<WordBookmark>();
        internal readonly List<WordHyperlink> HyperlinkList = new List<WordHyperlink>();
        internal readonly List<WordContentControl> ContentControlList = new List<WordContentControl>();
        internal int FootnoteStart = 1;
        internal int EndnoteStart = 1;

        /// <summary>Top-level comments in the order of their scopes.</summary>
        public WordComments Comments => new WordComments(this, CommentList.Where(c => c.Ancestor == null).OrderBy(c => c.Scope.Start));

        public WordNotes Footnotes => new WordNotes(this, FootnoteList, false);

        public WordNotes Endnotes => new WordNotes(this, EndnoteList, true);

        public WordBookmarks Bookmarks => new WordBookmarks(this);

        public WordHyperlinks Hyperlinks => new WordHyperlinks(this);

        public WordContentControls ContentControls => new WordContentControls(this);
    }
}
