/*
 * Keeps character and paragraph formatting in one of two places: on a range of story text, or in a
 * plain dictionary used by styles and by Find's criteria. Each WordFont and WordParagraphFormat
 * property reads one key and falls back to a fixed default when the key is unset, and the on/off
 * values are stored as 0 or -1. WordStyles sets up the built-in styles when it is created, and it
 * looks names up without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OfficeHost
{
    /// <summary>Character formatting of a range (each character keeps what is set) or of a style.</summary>
    public sealed class WordFont
    {
        /// <summary>wdUndefined: the value differs across the range.</summary>
        internal const int Undefined = 9999999;

        private static readonly string[] Keys = typeof(WordFont).GetProperties().Select(p => p.Name).ToArray();
        private readonly Func<string, object, object> _get;
        private readonly Action<string, object> _set;
        private readonly Action<string[]> _reset;

        internal WordFont(WordRange range)
        {
            _get = range.CharacterValue;
            _set = (key, value) => range.Story.SetFormat(range.Start, range.End, key, value);
            _reset = keys => range.Story.ClearFormat(range.Start, range.End, keys);
        }

        internal WordFont(Dictionary<string, object> values)
        {
            _get = (key, fallback) => values.TryGetValue(key, out var value) ? value : fallback;
            _set = (key, value) => values[key] = value;
            _reset = keys => Array.ForEach(keys, key => values.Remove(key));
        }

        /// <summary>Drops direct character formatting: the style's look shows again.</summary>
        public void Reset() => _reset(Keys);

        public int Bold { get => _int("Bold"); set => _set("Bold", value == 0 ? 0 : -1); }
        public int Italic { get => _int("Italic"); set => _set("Italic", value == 0 ? 0 : -1); }
        public int Underline { get => _int("Underline"); set => _set("Underline", value); }
        public int StrikeThrough { get => _int("StrikeThrough"); set => _set("StrikeThrough", value == 0 ? 0 : -1); }
        public int Hidden { get => _int("Hidden"); set => _set("Hidden", value == 0 ? 0 : -1); }
        public int Superscript { get => _int("Superscript"); set => _set("Superscript", value == 0 ? 0 : -1); }
        public int Subscript { get => _int("Subscript"); set => _set("Subscript", value == 0 ? 0 : -1); }
        public int SmallCaps { get => _int("SmallCaps"); set => _set("SmallCaps", value == 0 ? 0 : -1); }
        public int AllCaps { get => _int("AllCaps"); set => _set("AllCaps", value == 0 ? 0 : -1); }

        /// <summary>wdColorAutomatic by default.</summary>
        public int Color { get => Convert.ToInt32(_get("Color", -16777216)); set => _set("Color", value); }
        public double Size { get => Convert.ToDouble(_get("Size", 11.0)); set => _set("Size", value); }
        public string Name { get => (string)_get("Name", "Calibri"); set => _set("Name", value); }

        private int _int(string key) => Convert.ToInt32(_get(key, 0));
    }

    /// <summary>Paragraph formatting of a range's paragraphs (kept on their marks) or of a style.</summary>
    public sealed class WordParagraphFormat
    {
        private static readonly string[] Keys = typeof(WordParagraphFormat).GetProperties().Select(p => p.Name).ToArray();
        private readonly Func<string, object, object> _get;
        private readonly Action<string, object> _set;
        private readonly Action<string[]> _reset;

        internal WordParagraphFormat(WordRange range)
        {
            _get = range.ParagraphValue;
            _set = range.SetParagraphValue;
            _reset = keys => range.Story.MarksOf(range.Start, range.End).ForEach(m => range.Story.ClearFormat(m, m + 1, keys));
        }

        internal WordParagraphFormat(Dictionary<string, object> values)
        {
            _get = (key, fallback) => values.TryGetValue(key, out var value) ? value : fallback;
            _set = (key, value) => values[key] = value;
            _reset = keys => Array.ForEach(keys, key => values.Remove(key));
        }

        /// <summary>Drops direct paragraph formatting: the style's look shows again.</summary>
        public void Reset() => _reset(Keys);

        /// <summary>0 left, 1 center, 2 right, 3 justify.</summary>
        public int Alignment { get => _int("Alignment", 0); set => _set("Alignment", value); }
        /// <summary>10 is body text.</summary>
        public int OutlineLevel { get => _int("OutlineLevel", 10); set => _set("OutlineLevel", value); }
        public double SpaceBefore { get => _double("SpaceBefore"); set => _set("SpaceBefore", value); }
        public double SpaceAfter { get => _double("SpaceAfter"); set => _set("SpaceAfter", value); }
        public double LineSpacing { get => Convert.ToDouble(_get("LineSpacing", 12.0)); set => _set("LineSpacing", value); }
        public double LeftIndent { get => _double("LeftIndent"); set => _set("LeftIndent", value); }
        public double RightIndent { get => _double("RightIndent"); set => _set("RightIndent", value); }
        public double FirstLineIndent { get => _double("FirstLineIndent"); set => _set("FirstLineIndent", value); }
        public int KeepWithNext { get => _int("KeepWithNext", 0); set => _set("KeepWithNext", value == 0 ? 0 : -1); }
        public int PageBreakBefore { get => _int("PageBreakBefore", 0); set => _set("PageBreakBefore", value == 0 ? 0 : -1); }

        internal void CopyTo(WordRange range)
        {
            foreach (var property in typeof(WordParagraphFormat).GetProperties())
                property.SetValue(range.ParagraphFormat, property.GetValue(this));
        }

        private int _int(string key, int fallback) => Convert.ToInt32(_get(key, fallback));

        private double _double(string key) => Convert.ToDouble(_get(key, 0.0));
    }

    /// <summary>A named style: its own font and paragraph values, based on another style by name.</summary>
    public sealed class WordStyle
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        private readonly WordStyles _styles;
        private string _baseStyle;

        internal WordStyle(WordStyles styles, string name, int type, bool builtIn)
        {
            _styles = styles;
            NameLocal = name;
            Type = type;
            BuiltIn = builtIn;
        }

        public string NameLocal { get; set; }

        /// <summary>1 paragraph, 2 character, 3 table, 4 list.</summary>
        public int Type { get; }

        public bool BuiltIn { get; }

        public WordFont Font => new WordFont(Values);

        public WordParagraphFormat ParagraphFormat => new WordParagraphFormat(Values);

        public object BaseStyle
        {
            get => _baseStyle == null ? throw new InvalidOperationException("The style has no base style.") : _styles.Item(_baseStyle);
            set => _baseStyle = value is WordStyle style ? style.NameLocal : Convert.ToString(value);
        }

        public void Delete() => _styles.Remove(this);

        public override string ToString() => NameLocal;
    }

    /// <summary>The document's styles, by name or 1-based index; Normal, Heading 1-9, Title and Caption are built in.</summary>
    public sealed class WordStyles : OfficeCollection<WordStyle>
    {
        internal WordStyles()
        {
            _builtIn("Normal");
            for (int level = 1; level <= 9; level++)
            {
                var heading = _builtIn("Heading " + level);
                heading.Values["OutlineLevel"] = level;
                heading.Values["Bold"] = -1;
                heading.Values["Size"] = level == 1 ? 16.0 : 13.0;
            }

            _builtIn("Title").Values["Size"] = 28.0;
            _builtIn("Caption").Values["Italic"] = -1;
        }

        private WordStyle _builtIn(string name) => Add(new WordStyle(this, name, 1, true));

        [System.Runtime.CompilerServices.IndexerName("Index")]
        public WordStyle this[object index] => Item(index);

        internal WordStyle Find(string name) =>
            this.Cast<WordStyle>().FirstOrDefault(s => string.Equals(s.NameLocal, name, StringComparison.OrdinalIgnoreCase));

        public WordStyle Item(object index)
        {
            if (index is int number)
                return Items[number - 1];
            return Find(Convert.ToString(index)) ?? throw new ArgumentException("The requested member of the collection does not exist.");
        }

        public WordStyle Add(string name, object type = null)
        {
            if (Find(name) != null)
                throw new ArgumentException("This style name already exists.");
            return Add(new WordStyle(this, name, Convert.ToInt32(type ?? 1), false));
        }

        internal void Remove(WordStyle style) => Items.Remove(style);
    }
}
