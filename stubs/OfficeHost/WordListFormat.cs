namespace OfficeHost
{
    /// <summary>A range's list formatting, kept on its paragraphs' marks: the list type (0 none, 2 bullet, 3 numbered),
    /// the level and a restart value (1 once a list template is applied without continuing the previous list). A list
    /// template is stood in for by its list type. Numbering itself is not computed.</summary>
    public sealed class WordListFormat
    {
        private readonly WordRange _range;

        internal WordListFormat(WordRange range)
        {
            _range = range;
        }

        public int ListType => (int)_range.ParagraphValue("ListType", 0);

        public int ListLevelNumber
        {
            get => (int)_range.ParagraphValue("ListLevelNumber", 1);
            set => _range.SetParagraphValue("ListLevelNumber", value);
        }

        public int ListValue => (int)_range.ParagraphValue("ListValue", 0);

        public object ListTemplate => ListType == 0 ? null : (object)ListType;

        public void ApplyListTemplate(object listTemplate, object continuePreviousList = null, object applyTo = null)
        {
            _range.SetParagraphValue("ListType", (int)listTemplate);
            if (Equals(continuePreviousList, false))
                _range.SetParagraphValue("ListValue", 1);
        }

        public void ApplyBulletDefault() => _range.SetParagraphValue("ListType", 2);

        public void ApplyNumberDefault() => _range.SetParagraphValue("ListType", 3);

        public void RemoveNumbers()
        {
            _range.SetParagraphValue("ListType", 0);
            _range.SetParagraphValue("ListLevelNumber", 1);
        }
    }
}
