/*
 * Add builds one rule object and hands it to the range's cells through Each, and the read-only
 * properties return the fields of whichever rule the top-left cell holds.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace OfficeHost
{
    /// <summary>Range.Validation: the rule of the range's top-left cell; reading a cell without one is an error, as in Excel.</summary>
    public sealed class ExcelValidation
    {
        private readonly ExcelRange _range;

        internal ExcelValidation(ExcelRange range) => _range = range;

        private ExcelValidationRule _rule => _range.Peek(_range.R1, _range.C1)?.Validation
            ?? throw new COMException("Application-defined or object-defined error", unchecked((int)0x800A03EC));

        public int Type => _rule.Type;

        public int AlertStyle => _rule.AlertStyle;

        public int Operator => _rule.Operator;

        public string Formula1 => _rule.Formula1;

        public string Formula2 => _rule.Formula2;

        /// <summary>Add(type, alertStyle, operator, formula1, formula2): a range holds one rule, so a second is refused.</summary>
        public void Add(int Type, object AlertStyle = null, object Operator = null, object Formula1 = null, object Formula2 = null)
        {
            if (_range.Existing().Any(c => c.Validation != null))
                throw new COMException("Application-defined or object-defined error", unchecked((int)0x800A03EC));
            var rule = new ExcelValidationRule
            {
                Type = Type,
                AlertStyle = AlertStyle == null ? 1 : Convert.ToInt32(AlertStyle),
                Operator = Operator == null ? 1 : Convert.ToInt32(Operator),
                Formula1 = Convert.ToString(Formula1) ?? "",
                Formula2 = Convert.ToString(Formula2) ?? "",
            };
            _range.Each(c => c.Validation = rule);
        }

        public void Delete()
        {
            foreach (var cell in _range.Existing())
                cell.Validation = null;
        }
    }

    internal sealed class ExcelValidationRule
    {
        internal int Type, AlertStyle, Operator;
        internal string Formula1, Formula2;
    }
}
