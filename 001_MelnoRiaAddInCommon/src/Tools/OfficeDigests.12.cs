/*
 * Reads an Excel cell's fill colour through late-bound calls, classifies a raw cell value as
 * empty, number, date, bool or text, and turns a raw value into display text. All three helpers
 * return empty strings instead of throwing.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.XPath;
using System.IO.Compression;
using MelnoRia.AddIn.Common.Tools;

namespace MelnoRia.AddIn.Common.Tools
{
#pragma warning disable RS0030, IDE0130
    internal static partial class OfficeDigests
    {
        /// <summary>Excel 儲存格背景色 → "#RRGGBB"；無填色回空字串。走動態呼叫免 Interop DLL。</summary>
        private static string _excelCellFill(object cell)
        {
            // Any failure in the dynamic calls or conversion ends in the catch and gives "", the
            // same as no fill.
            try
            {
                object ci = ((dynamic)cell).Interior.ColorIndex;
                // A DBNull ColorIndex skips this check and falls through to reading Color.
                if (!(ci is DBNull) && Convert.ToInt32(ci) == -4142) return "";
                object colObj = ((dynamic)cell).Interior.Color;
                if (colObj is DBNull) return "";
                return ExcelOleColor.ToHex(Convert.ToInt32(colObj));
            }
            catch { return ""; }
        }

        private static string _excelInferType(object raw)
        {
            if (raw == null || raw is DBNull) return "empty";
            if (raw is double || raw is float || raw is decimal || raw is int || raw is long || raw is short) return "number";
            if (raw is DateTime) return "date";
            if (raw is bool) return "bool";
            var s = (Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "");
            if (string.IsNullOrWhiteSpace(s)) return "empty";
            double d;
            // Because NumberStyles.Any is used, the string "1,234" parses to 1234 and is reported
            // as "number".
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return "number";
            return "text";
        }

        /// <summary>
        /// Uses the invariant culture, so 1.5 always becomes "1.5" whatever the locale.
        /// </summary>
        private static string _excelCellText(object raw)
            => raw == null || raw is DBNull ? "" : (Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "");
    }
#pragma warning restore RS0030, IDE0130
}
