/*
 * A live span of a story's text with its formatting, fields, tables and export; several arguments
 * that Word honours are ignored, and some members do less than Word's.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace OfficeHost
{
    /// <summary>A live span [Start, End) of one story's text: it moves with edits made anywhere in the story.</summary>
    public sealed class WordRange
    {
        private readonly WordStory _story;
        private WordFind _find;

        internal WordRange(WordStory story, int start, int end)
        {
            _story = story;
            Move(start, end);
            story.Track(this);
        }

        internal WordStory Story => _story;

        public int Start { get; set; }

        public int End { get; set; }

        public WordDocument Document => _story.Document;

        /// <summary>Writing replaces the span (kept as a tracked change while TrackRevisions is on in the main text);
        /// a table cell keeps its end mark, and a drop-down list content control's range is refused.</summary>
        public string Text
        {
            get => _story.Text.Substring(Start, End - Start);
            set
            {
                if (Document.ContentControlList.Any(c => c.Type == 4 && c.Range.Story == _story && c.Range.Start == Start && c.Range.End == End))
                    throw new InvalidOperationException("You are not allowed to edit this selection because it is protected.");
                var cell = Document.CellHolding(this);
                if (cell != null && End >= cell.Range.End - 1)
                    End = Math.Max(Start, cell.Range.End - 2);
                Document.Write(this, Start, End, value ?? "");
            }
        }

        public WordRange Duplicate => new WordRange(_story, Start, End);

        public WordRange FormattedText
        {
            get => Duplicate;
            // Only the text is copied here, whereas Word's FormattedText setter brings the
            // source's formatting along with it.
            set => Text = value.Text;
        }

        internal void Move(int start, int end)
        {
            Start = Math.Max(0, Math.Min(start, _story.Text.Length));
            End = Math.Max(Start, Math.Min(end, _story.Text.Length));
        }

        public void SetRange(int start, int end) => Move(start, end);

        /// <summary>1 wdCollapseStart, 0 wdCollapseEnd.</summary>
        public void Collapse(object direction = null)
        {
            if (Convert.ToInt32(direction ?? 1) == 0)
                Start = End;
            else
                End = Start;
        }

        public void InsertBefore(string text)
        {
            int end = End;
            Document.Write(Duplicate.Collapsed(true), Start, Start, text);
            Move(Start, end + text.Length);
        }

        public void InsertAfter(string text)
        {
            int start = Start;
            var point = Duplicate.Collapsed(false);
            Document.Write(point, End, End, text);
            Move(start, point.End);
        }

        public int Delete(object unit = null, object count = null)
        {
            // Unit and count are ignored: a collapsed range deletes nothing and gives 0, whereas
            // Word deletes the next character; the result here counts characters, not units.
            int length = End - Start;
            Document.Write(this, Start, End, "");
            return length;
        }

        internal WordRange Collapsed(bool start)
        {
            Collapse(start ? 1 : 0);
            return this;
        }

        public OfficeCollection<WordParagraph> Paragraphs =>
            Document.ParagraphsOf(_story, Start, End);

        public WordFont Font => new WordFont(this);

        public WordParagraphFormat ParagraphFormat
        {
            get => new WordParagraphFormat(this);
            set => value.CopyTo(this);
        }

        /// <summary>The paragraph style of the first paragraph; set by name or style object.</summary>
        public object Style
        {
            get => Document.Styles.Item(_paragraphValue("Style") as string ?? "Normal");
            set => Document.ApplyStyle(this, value is WordStyle style ? style.NameLocal : Convert.ToString(value));
        }

        public int Bold
        {
            get => Font.Bold;
            set => Font.Bold = value;
        }

        public int Italic
        {
            get => Font.Italic;
            set => Font.Italic = value;
        }

        public int Underline
        {
            get => Font.Underline;
            set => Font.Underline = value;
        }

        public int HighlightColorIndex
        {
            get => Convert.ToInt32(CharacterValue("HighlightColorIndex", 0));
            set => _story.SetFormat(Start, End, "HighlightColorIndex", value);
        }

        public WordShading Shading => WordShading.Of(this);

        public WordBorders Borders => WordBorders.Of(this);

        /// <summary>Information[12] is wdWithInTable.</summary>
        public WordInformation Information => new WordInformation(this);

        public WordTables Tables => Document.TablesIn(this);

        public OfficeCollection<WordCell> Cells
        {
            get
            {
                var cells = new OfficeCollection<WordCell>();
                foreach (var table in Document.TableList)
                    foreach (var cell in table.AllCells)
                        if (cell.Range.Start <= End && Start < cell.Range.End)
                            cells.Add(cell);
                return cells;
            }
        }

        public WordListFormat ListFormat => new WordListFormat(this);

        public WordFind Find => _find ??= new WordFind(this);

        /// <summary>The file's paragraphs in place of the range.</summary>
        public void InsertFile(string fileName, object range = null, object confirmConversions = null, object link = null, object attachment = null) =>
            Document.Write(this, Start, End, string.Join("\r", WordDocuments.ReadParagraphs(fileName)) + "\r");

        public WordFields Fields => new WordFields(Document, this);

        public WordInlineShapes InlineShapes => new WordInlineShapes(Document, this);

        /// <summary>7 page break, 2-5 section breaks.</summary>
        public void InsertBreak(object type = null) => Document.InsertBreak(this, Convert.ToInt32(type ?? 7));

        /// <summary>
        /// A paragraph in the Caption style above (0) or below (1) the range's paragraph, or its table: the label, a
        /// SEQ field for the number and the title.
        /// </summary>
        public void InsertCaption(object label, object title = null, object titleAutoText = null, object position = null, object excludeLabel = null)
        {
            // The titleAutoText and excludeLabel arguments are ignored, so the label is always
            // written, whereas Word leaves it out when excludeLabel is true.
            var around = Document.CellHolding(this) != null ? Tables[1].Range : Paragraphs[1].Range;
            bool above = Convert.ToInt32(position ?? 1) == 0;
            string name = Convert.ToString(label), text = name + " " + (title as string ?? "");
            bool last = !above && around.End == Document.Main.Text.Length;
            int at = above ? around.Start : last ? around.End - 1 : around.End;
            int captionStart = last ? at + 1 : at;
            Document.Write(Document.Main.Range(at, at), at, at, last ? "\r" + text : text + "\r", false);
            var number = Document.Main.Range(captionStart + name.Length + 1, captionStart + name.Length + 1);
            number.Fields.Add(number, -1, "SEQ " + name + " \\* ARABIC");
            Document.Main.Range(captionStart, captionStart).Style = "Caption";
        }

        /// <summary>
        /// A REF field to the named or numbered item: its text (wdContentText -1) or its paragraph number in relative, no
        /// or full context (-2, -3, -4: \r, \n, \w); PAGEREF for its page (wdPageNumber 7). A numbered item, heading or
        /// bookmark (types 0-2) takes no other kind.
        /// </summary>
        public void InsertCrossReference(object referenceType, object referenceKind, object referenceItem, object insertAsHyperlink = null,
            object includePosition = null, object separateNumbers = null, object separatorString = null)
        {
            // The includePosition, separateNumbers and separatorString arguments are ignored,
            // whereas Word adds the \p switch to the field when includePosition is true.
            int kind = Convert.ToInt32(referenceKind);
            if (referenceType is int type && type <= 2 && kind != 7 && (kind < -4 || kind > -1))
                throw new ArgumentException("The parameter is incorrect.");
            string code = (kind == 7 ? "PAGEREF " : "REF ") + referenceItem
                + (kind == -2 ? " \\r" : kind == -3 ? " \\n" : kind == -4 ? " \\w" : "")
                + (Equals(insertAsHyperlink, true) ? " \\h" : "");
            Fields.Add(Duplicate.Collapsed(true), -1, code);
        }

        /// <summary>
        /// 12 (wdFormatXMLDocument): a .docx of the range's paragraphs; 10 (wdFormatFilteredHTML): a filtered HTML page whose
        /// pictures are copies of the files they came from. No other format is written here.
        /// </summary>
        public void ExportFragment(string fileName, object format = null)
        {
            if (Convert.ToInt32(format) == 12)
            {
                XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
                using (var zip = new ZipArchive(System.IO.File.Create(fileName), ZipArchiveMode.Create))
                using (var stream = zip.CreateEntry("word/document.xml").Open())
                    new XDocument(new XElement(w + "document", new XElement(w + "body", Text.TrimEnd('\r').Split('\r')
                        .Select(p => new XElement(w + "p", new XElement(w + "r", new XElement(w + "t", p))))))).Save(stream);
                return;
            }
            if (Convert.ToInt32(format) != 10)
                throw new ArgumentException("Only .docx and filtered HTML fragments are written here.");
            string folder = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(fileName), System.IO.Path.GetFileNameWithoutExtension(fileName) + "_files");
            var html = new System.Text.StringBuilder("<html><body><p>" + System.Net.WebUtility.HtmlEncode(Text) + "</p>");
            int n = 0;
            foreach (WordInlineShape shape in InlineShapes)
            {
                System.IO.Directory.CreateDirectory(folder);
                string copy = System.IO.Path.Combine(folder, "image" + (++n).ToString("000") + System.IO.Path.GetExtension(shape.File));
                System.IO.File.Copy(shape.File, copy, true);
                html.Append("<img src=\"" + System.IO.Path.GetFileName(folder) + "/" + System.IO.Path.GetFileName(copy) + "\">");
            }

            System.IO.File.WriteAllText(fileName, html.Append("</body></html>").ToString());
        }

        public WordRevisions Revisions => Document.RevisionsIn(this);

        internal object CharacterValue(string key, object fallback)
        {
            if (End <= Start)
                return _valueAt(Math.Max(0, Math.Min(Start, _story.Formats.Count - 1)), key, fallback);
            var values = Enumerable.Range(Start, End - Start).Select(i => _valueAt(i, key, fallback)).Distinct().ToList();
            return values.Count == 1 ? values[0] : fallback is string ? "" : WordFont.Undefined;
        }

        private object _valueAt(int index, string key, object fallback)
        {
            if (index < 0 || index >= _story.Formats.Count)
                return fallback;
            if (_story.Formats[index].TryGetValue(key, out var value))
                return value;
            int mark = _story.Text.IndexOf('\r', index);
            var style = mark < 0 ? null : Document.Styles.Find(_story.Formats[mark].TryGetValue("Style", out var s) ? (string)s : "Normal");
            return style != null && style.Values.TryGetValue(key, out value) ? value : fallback;
        }

        internal object _paragraphValue(string key)
        {
            var marks = _story.MarksOf(Start, End);
            return marks.Count == 0 || !_story.Formats[marks[0]].TryGetValue(key, out var value) ? null : value;
        }

        internal object ParagraphValue(string key, object fallback)
        {
            var marks = _story.MarksOf(Start, End);
            var values = marks.Select(m => _valueAt(m, key, fallback)).Distinct().ToList();
            return values.Count == 0 ? fallback : values.Count == 1 ? values[0] : fallback is string ? "" : WordFont.Undefined;
        }

        internal void SetParagraphValue(string key, object value)
        {
            foreach (int mark in _story.MarksOf(Start, End))
                _story.SetFormat(mark, mark + 1, key, value);
        }
    }

    /// <summary>Range.Information[type]: only wdWithInTable (12) is kept.</summary>
    public sealed class WordInformation
    {
        private readonly WordRange _range;

        internal WordInformation(WordRange range)
        {
            _range = range;
        }

        public object this[int type] => type == 12 ? (object)(_range.Document.CellHolding(_range) != null) : null;
    }
}
