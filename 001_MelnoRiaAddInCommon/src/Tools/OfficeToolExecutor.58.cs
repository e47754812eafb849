using System;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        /// <summary>
        /// Turns prompt text into a native cell value where the text has a clear
        /// reading: ISO dates (with or without a time), integers and decimal or
        /// scientific numbers. Integers that fit in 32 bits come back as int, larger
        /// ones as long. Any other text is returned unchanged, or through
        /// <c>ExcelValueContract.LiteralCellText</c> when literal strings are requested.
        /// </summary>
        private static object _excelTypedCellValue(string text, bool literalStrings)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            string t = text.Trim();
            var inv = CultureInfo.InvariantCulture;

            // Dates: a plain day, or a day with a time component.
            DateTime dt;
            if (DateTime.TryParseExact(t, "yyyy-MM-dd", inv, DateTimeStyles.None, out dt))
                return dt;
            DateTime dtWithTime;
            if (DateTime.TryParseExact(t, new[] { "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm" }, inv, DateTimeStyles.None, out dtWithTime))
                return dtWithTime;

            long i64;
            // Integers beyond the long range fail here and, lacking '.' or an exponent, also skip
            // the double branch, so they stay text.
            if (long.TryParse(t, NumberStyles.Integer, inv, out i64)
             && t.IndexOfAny(new[] { '.', 'e', 'E' }) < 0)
            {
                // For example, 3000000000 exceeds int.MaxValue and stays a long, while -5 becomes
                // an int.
                return i64 >= int.MinValue && i64 <= int.MaxValue ? (object)(int)i64 : (object)i64;
            }
            // Decimal and scientific-notation numbers.
            double dbl;
            // Float style rejects thousands separators, so "1,000" stays text.
            if (double.TryParse(t, NumberStyles.Float, inv, out dbl)
             && (t.Contains('.') || t.IndexOfAny(new[] { 'e', 'E' }) >= 0))
            {
                return dbl;
            }

            // The untrimmed original comes back, so surrounding spaces survive.
            if (!literalStrings) return text;
            return ExcelValueContract.LiteralCellText(text);
        }
    }
}
