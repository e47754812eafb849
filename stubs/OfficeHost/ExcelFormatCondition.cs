using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace OfficeHost
{
    /// <summary>Range.FormatConditions: the conditions on the range's cells, oldest first.</summary>
    public sealed class ExcelFormatConditions
    {
        private readonly ExcelRange _range;

        internal ExcelFormatConditions(ExcelRange range) => _range = range;

        private List<ExcelFormatCondition> _list() => _range.Existing().SelectMany(c => c.Conditions).Distinct().OrderBy(f => f.Number).ToList();

        public int Count => _list().Count;

        public ExcelFormatCondition Item(int index) => _list()[index - 1];

        /// <summary>Add(xlCellValue 1 | xlExpression 2, operator, formula1, formula2): one condition on every cell of the range.</summary>
        public ExcelFormatCondition Add(int Type, object Operator = null, object Formula1 = null, object Formula2 = null)
        {
            var condition = new ExcelFormatCondition
            {
                Type = Type,
                Operator = Operator is Missing ? null : Operator,
                Formula1 = Convert.ToString(Formula1),
                Formula2 = Convert.ToString(Formula2),
            };
            _range.Each(c => c.Conditions.Add(condition));
            return condition;
        }

        /// <summary>Removes every condition from the range's cells.</summary>
        public void Delete()
        {
            foreach (var cell in _range.Existing())
                cell.Conditions.Clear();
        }
    }

    /// <summary>A format condition as defined: its type, operator, formulas (text, not evaluated) and fill.</summary>
    public sealed class ExcelFormatCondition
    {
        private static int _count;

        internal readonly int Number = ++_count;

        public int Type { get; internal set; }

        public object Operator { get; internal set; }

        public string Formula1 { get; internal set; }

        public string Formula2 { get; internal set; }

        public ExcelConditionInterior Interior { get; } = new ExcelConditionInterior();
    }

    public sealed class ExcelConditionInterior
    {
        public object Color { get; set; }
    }
}
