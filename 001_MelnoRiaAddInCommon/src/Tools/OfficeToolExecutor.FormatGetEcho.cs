using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        /// <summary>
        /// excel_format action=get: one "name=value" line per property, named as the apply takes
        /// it, so a read can be written back. <paramref name="contract"/> is the format contract
        /// whose names the echo speaks (ExcelFormatContract). A value that differs across the
        /// range (DBNull) reads "mixed".
        /// </summary>
        private static string FormatGetEcho(Type contract, string address, object numberFormat, object bold, object underline,
            object fontName, object fontSize, object wrapText, object columnWidth, object rowHeight, string fill)
        {
            string underlineText = _formatEchoValue(underline);
            // Excel's underline style: -4142 is none and 2 single, the two values apply writes.
            if (underlineText == "-4142") underlineText = "false";
            else if (underlineText == "2") underlineText = "true";

            var lines = new List<string>
            {
                "address=" + address,
                "numberFormat=" + _formatEchoValue(numberFormat),
                "bold=" + _formatEchoValue(bold),
                "underline=" + underlineText,
                "fontName=" + _formatEchoValue(fontName),
                "fontSize=" + _formatEchoValue(fontSize),
                "wrapText=" + _formatEchoValue(wrapText),
                "columnWidth=" + _formatEchoValue(columnWidth),
                "rowHeight=" + _formatEchoValue(rowHeight),
                "fillColor=" + fill,
            };
            return string.Join("\n", lines);
        }

        // Booleans as apply takes them (true/false); numbers and DBNull as ComMembers.Scalar reads them.
        private static string _formatEchoValue(object value)
        {
            if (value is bool) return ComMembers.Render(value);
            return ComMembers.Scalar(value) ?? ComMembers.Render(value);
        }
    }
}
