using System;
using System.Collections.Generic;
using System.Linq;

namespace OfficeHost
{
    /// <summary>
    /// A field: its code (a story of its own) and its result, a live range in the text. Fields are not updated: a new
    /// field's result is empty and Update keeps whatever text the result holds.
    /// </summary>
    public sealed class WordField
    {
        private readonly WordDocument _document;
        private readonly WordRange _result;
        private readonly WordStory _code;

        internal WordField(WordDocument document, int type, string code, WordRange result)
        {
            _document = document;
            Type = type;
            _code = new WordStory(document, 1, " " + code.Trim() + " ");
            _result = result;
        }

        internal WordStory Story => _result.Story;

        public int Type { get; }

        public WordRange Code => _code.Range(0, _code.Text.Length);

        public WordRange Result => _result.Duplicate;

        public bool Locked { get; set; }

        /// <summary>Fields are not computed here: the result keeps its text.</summary>
        public int Update() => 0;

        /// <summary>The field goes; its result stays as plain text.</summary>
        public void Unlink() => _document.FieldList.Remove(this);

        public void Delete()
        {
            _result.Text = "";
            _document.FieldList.Remove(this);
        }
    }

    /// <summary>The fields of a story (or of a range of it), in text order.</summary>
    public sealed class WordFields : OfficeCollection<WordField>
    {
        private readonly WordDocument _document;

        internal WordFields(WordDocument document, WordRange within)
        {
            _document = document;
            Items.AddRange(document.FieldList.Where(f => f.Story == within.Story && within.Start <= f.Result.Start && f.Result.End <= within.End)
                .OrderBy(f => f.Result.Start));
        }

        /// <summary>A field in place of the range; wdFieldEmpty (-1) takes its code from text, wdFieldPage (33) is PAGE.</summary>
        public WordField Add(WordRange range, object type = null, object text = null, object preserveFormatting = null)
        {
            int kind = Convert.ToInt32(type ?? -1);
            string code = (kind == 33 ? "PAGE " : "") + (text as string ?? "");
            var result = range.Duplicate;
            result.Text = "";
            var field = new WordField(_document, kind, code, result);
            _document.FieldList.Add(field);
            return field;
        }

        public int Update() => 0;
    }

    /// <summary>A table of contents: a TOC field whose entries are not built here.</summary>
    public sealed class WordTableOfContents
    {
        private readonly WordDocument _document;

        internal WordTableOfContents(WordDocument document, WordField field, int upper, int lower)
        {
            _document = document;
            Field = field;
            UpperHeadingLevel = upper;
            LowerHeadingLevel = lower;
        }

        internal WordField Field { get; }

        public WordRange Range => Field.Result;

        public int UpperHeadingLevel { get; set; }

        public int LowerHeadingLevel { get; set; }

        public void Update()
        {
        }

        public void UpdatePageNumbers()
        {
        }

        public void Delete()
        {
            Field.Delete();
            _document.TocList.Remove(this);
        }
    }

    public sealed class WordTablesOfContents : OfficeCollection<WordTableOfContents>
    {
        private readonly WordDocument _document;

        internal WordTablesOfContents(WordDocument document)
        {
            _document = document;
            Items.AddRange(document.TocList.OrderBy(t => t.Range.Start));
        }

        public WordTableOfContents Add(object range, object useHeadingStyles = null, object upperHeadingLevel = null,
            object lowerHeadingLevel = null, object useFields = null, object tableId = null, object rightAlignPageNumbers = null,
            object includePageNumbers = null, object addedStyles = null, object useHyperlinks = null,
            object hidePageNumbersInWeb = null, object useOutlineLevels = null)
        {
            int upper = upperHeadingLevel is int u ? u : 1, lower = lowerHeadingLevel is int l ? l : 9;
            string code = "TOC \\o \"" + upper + "-" + lower + "\"" + (Equals(useHyperlinks, true) ? " \\h" : "");
            var at = (WordRange)range;
            var toc = new WordTableOfContents(_document, at.Fields.Add(at, -1, code), upper, lower);
            _document.TocList.Add(toc);
            return toc;
        }
    }

    public sealed partial class WordDocument
    {
        internal readonly List<WordField> FieldList = new List<WordField>();
        internal readonly List<WordTableOfContents> TocList = new List<WordTableOfContents>();

        public WordFields Fields => new WordFields(this, Content);

        public WordTablesOfContents TablesOfContents => new WordTablesOfContents(this);
    }
}
