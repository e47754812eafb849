using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace OfficeHost
{
    /// <summary>
    /// The stand-in's workbook file. Writing and reading .xlsx is Excel's work; here a workbook is saved as plain XML:
    /// its file format (the XlFileFormat number) and its sheets in tab order, each with the cells that hold a value or a
    /// formula. That file is what the stand-in opens, unless its extension names another format than the one saved (as
    /// Excel refuses it), and so is a .csv (comma-separated, quotes doubled), its fields entered as typed.
    /// </summary>
    internal static class ExcelFile
    {
        private static readonly Regex CsvField = new Regex("(?:^|,)(\"(?:[^\"]|\"\")*\"|[^,]*)");

        /// <summary>The XlFileFormat each workbook extension stands for.</summary>
        private static readonly Dictionary<string, int> Formats = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            [".xlsx"] = 51, [".xlsm"] = 52, [".xlsb"] = 50, [".xls"] = 56,
        };

        public static void Save(ExcelWorkbook workbook, string fileName, int format) =>
            new XElement("workbook", new XAttribute("format", format), workbook.Worksheets.Cast<ExcelWorksheet>().Select(sheet => new XElement("sheet",
                new XAttribute("name", sheet.Name),
                sheet.CellMap.Values.Where(c => c.Value != null).OrderBy(c => c.Row).ThenBy(c => c.Column).Select(c => new XElement("cell",
                    new XAttribute("row", c.Row), new XAttribute("column", c.Column),
                    new XAttribute(c.Formula != null ? "formula" : "type", c.Formula ?? (object)Convert.GetTypeCode(c.Value)),
                    c.Formula == null ? c.Value : null))))).Save(fileName);

        public static ExcelWorkbook Open(ExcelApplication application, string fileName)
        {
            string name = Path.GetFileName(fileName);
            if (string.Equals(Path.GetExtension(fileName), ".csv", StringComparison.OrdinalIgnoreCase))
            {
                var book = new ExcelWorkbook(application, name, Path.GetFileNameWithoutExtension(fileName));
                var lines = File.ReadAllLines(fileName);
                for (int r = 0; r < lines.Length; r++)
                    foreach (var (field, c) in CsvField.Matches(lines[r]).Cast<Match>().Select((m, c) => (m.Groups[1].Value, c)))
                    {
                        string text = field.StartsWith("\"") ? field.Substring(1, field.Length - 2).Replace("\"\"", "\"") : field;
                        if (text.Length > 0)
                            book.Worksheets[1].Range[ExcelRange.Letters(c + 1) + (r + 1)].Value2 =
                                double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : (object)text;
                    }

                return book;
            }

            var saved = XElement.Load(fileName);
            int format = (int?)saved.Attribute("format") ?? 51;
            if (Formats.TryGetValue(Path.GetExtension(fileName), out int named) && named != format)
                throw new COMException("Excel cannot open the file '" + name + "' because the file format or file extension is not valid.", unchecked((int)0x800A03EC));
            var workbook = new ExcelWorkbook(application, name, saved.Elements("sheet").Select(s => (string)s.Attribute("name")).ToArray()) { FileFormat = format };
            foreach (var sheet in saved.Elements("sheet"))
                foreach (var cell in sheet.Elements("cell"))
                {
                    var kept = new ExcelCell((int)cell.Attribute("row"), (int)cell.Attribute("column")) { Formula = (string)cell.Attribute("formula") };
                    kept.Value = kept.Formula ?? Convert.ChangeType(cell.Value, (TypeCode)Enum.Parse(typeof(TypeCode), (string)cell.Attribute("type")), CultureInfo.InvariantCulture);
                    workbook.Worksheets[(string)sheet.Attribute("name")].CellMap[(kept.Row, kept.Column)] = kept;
                }

            return workbook;
        }
    }
}
