using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace OfficeHost
{
    /// <summary>The workbook's defined names, found by position or by name (any case).</summary>
    public sealed class ExcelNames : OfficeCollection<ExcelName>
    {
        public ExcelName Item(string name) =>
            Items.FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new COMException("Invalid index.", unchecked((int)0x8002000B));

        /// <summary>Names.Add(Name:, RefersTo:): a name that exists already is given the new reference.</summary>
        public ExcelName Add(object Name = null, object RefersTo = null)
        {
            string name = Convert.ToString(Name);
            var existing = Items.FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
                existing = base.Add(new ExcelName(this) { Name = name });
            existing.RefersTo = Convert.ToString(RefersTo);
            return existing;
        }

        internal void Remove(ExcelName name) => Items.Remove(name);
    }

    /// <summary>A defined name and the formula text it refers to, kept as given.</summary>
    public sealed class ExcelName
    {
        private readonly ExcelNames _parent;

        internal ExcelName(ExcelNames parent) => _parent = parent;

        public string Name { get; set; }

        public string RefersTo { get; set; }

        public void Delete() => _parent.Remove(this);
    }

    /// <summary>The workbook's cell styles: a few built-in ones, then those added; found by position or by name.</summary>
    public sealed class ExcelStyles : OfficeCollection<ExcelStyle>
    {
        public ExcelStyles()
        {
            foreach (var name in new[] { "Normal", "Comma", "Currency", "Percent" })
                base.Add(new ExcelStyle(name, true));
        }

        [IndexerName("Index")]
        public ExcelStyle this[string name] =>
            Items.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new COMException("Invalid index.", unchecked((int)0x8002000B));

        /// <summary>A new style with Normal's settings; a name in use is refused.</summary>
        public ExcelStyle Add(string Name, object BasedOn = null)
        {
            if (Items.Any(s => string.Equals(s.Name, Name, StringComparison.OrdinalIgnoreCase)))
                throw new COMException("A style named '" + Name + "' already exists.", unchecked((int)0x800A03EC));
            return base.Add(new ExcelStyle(Name, false));
        }
    }

    public sealed class ExcelStyle
    {
        internal ExcelStyle(string name, bool builtIn)
        {
            Name = name;
            BuiltIn = builtIn;
        }

        public string Name { get; }

        public bool BuiltIn { get; }

        public ExcelFont Font { get; } = new ExcelFont();

        public string NumberFormat { get; set; } = "General";

        public bool WrapText { get; set; }
    }
}
