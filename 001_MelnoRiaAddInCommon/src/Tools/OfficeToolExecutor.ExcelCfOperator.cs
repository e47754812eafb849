/*
 * Turns an operator word or comparison symbol from a tool call into Excel's operator number, and
 * refuses anything else with an argument error.
 */
namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        /// <summary>
        /// Operator name or symbol to Excel's number, which conditional formats
        /// (XlFormatConditionOperator) and validation (XlDVOperator) share: between 1 … lessEqual 8.
        /// </summary>
        private static int _excelCfOperator(string op)
        {
            // Null becomes empty, and case and surrounding spaces are dropped, so " NotBetween "
            // matches "notbetween".
            switch ((op ?? "").Trim().ToLowerInvariant())
            {
                case "between": return 1;
                case "notbetween": return 2;
                case "equal": case "=": return 3;
                case "notequal": case "<>": return 4;
                case "greater": case ">": return 5;
                case "less": case "<": return 6;
                case "greaterequal": case ">=": return 7;
                case "lessequal": case "<=": return 8;
                // Null, blank, or unlisted input such as "!=" ends here.
                default: throw new OfficeToolArgumentException("operator must be between|notBetween|equal|notEqual|greater|less|greaterEqual|lessEqual (or =, <>, >, <, >=, <=).");
            }
        }
    }
}
