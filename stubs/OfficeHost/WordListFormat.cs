namespace OfficeHost
{
    /// <summary>A range's list formatting, kept on its paragraphs' marks: the list type (0 none, 2 bullet, 3 numbered),
    /// the level and a restart value. Numbering itself is not computed.</summary>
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

        public int ListValue
        {
            get => (int)_range.ParagraphValue("ListValue", 0);
            set => _range.SetParagraphValue("ListValue", value);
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
