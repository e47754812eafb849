using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// The file side of the Office tools: files going out (a fresh "melnoria-export-" folder per
    /// export, handed to the pane as an artifact it uploads) and files coming in (fileId downloaded
    /// by the pane into _tempPath, inline _contentBase64, or a local path).
    /// </summary>
    internal static class OfficeFileExport
    {
        /// <summary>Tools recognise their own temp files by this folder prefix and delete them.</summary>
        private const string FolderPrefix = "melnoria-export-";

        /// <summary>Keeps %TEMP%\folder\name well under MAX_PATH, whatever the mail subject.</summary>
        private const int MaxNameLength = 120;

        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".emf", ".wmf" };

        private static readonly XNamespace SheetNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace PackageRelNs = "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>The COM ProgId Marshal.GetActiveObject looks up for a lower-case host name.</summary>
        public static string ProgId(string host)
        {
            return _hostLabel(host, true) + ".Application";
        }

        public static string HostNotOpenMessage(string host)
        {
            string label = _hostLabel(host, false);
            return label + " is not open. Open " + label + " and try again.";
        }

        private static string _hostLabel(string host, bool strict)
        {
            switch (host)
            {
                case "word": return "Word";
                case "excel": return "Excel";
                case "powerpoint": return "PowerPoint";
                case "outlook": return "Outlook";
            }
            if (strict) throw new OfficeToolArgumentException("Unknown Office host: " + host);
            return host;
        }

        /// <summary>
        /// A tool call that names a gateway file (fileId, flat or under properties) is fetched by
        /// the pane before the tool runs; fileName, when given, names the downloaded copy.
        /// </summary>
        public static bool TryReadDownload(string argsJson, out string fileId, out string destName)
        {
            fileId = _readToolArg(argsJson, "fileId");
            destName = _readToolArg(argsJson, "fileName");
            return !string.IsNullOrWhiteSpace(fileId);
        }

        private static string _readToolArg(string argsJson, string key)
        {
            using var doc = JsonDocument.Parse(argsJson);
            var root = doc.RootElement;
            if (root.TryGetProperty(key, out var flat) && flat.ValueKind == JsonValueKind.String)
            {
                return flat.GetString();
            }

            if (root.TryGetProperty("properties", out var nested) &&
                nested.ValueKind == JsonValueKind.Object &&
                nested.TryGetProperty(key, out var nestedVal) &&
                nestedVal.ValueKind == JsonValueKind.String)
            {
                return nestedVal.GetString();
            }

            return null;
        }

        /// <summary>
        /// A bare, safe file name from a document/subject/attachment name: invalid characters become
        /// '_', any folder part is dropped, and an over-long name is cut (keeping its extension).
        /// A blank name, or one that cleans away to nothing, gives the cleaned fallback.
        /// </summary>
        public static string DestinationName(string name, string fallback)
        {
            foreach (var candidate in new[] { name, fallback })
            {
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                var baseName = candidate;
                foreach (var bad in Path.GetInvalidFileNameChars())
                {
                    baseName = baseName.Replace(bad, '_');
                }

                baseName = Path.GetFileName(baseName);
                if (string.IsNullOrWhiteSpace(baseName)) continue;
                if (baseName.Length > MaxNameLength)
                {
                    string ext = Path.GetExtension(baseName);
                    if (ext.Length >= MaxNameLength) ext = "";
                    baseName = baseName.Substring(0, MaxNameLength - ext.Length) + ext;
                }
                return baseName;
            }
            return "";
        }

        /// <summary>A new, empty folder of its own for one export (or one inbound file).</summary>
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), FolderPrefix + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The pane uploads every artifact path and appends its fileId to the data.</summary>
        public static OfficeToolExecutionResult OkWithArtifact(string path, string data)
        {
            var result = OfficeToolExecutionResult.Ok(data);
            result.ArtifactPaths.Add(path);
            return result;
        }

        /// <summary>
        /// RFC 4180 CSV (comma, CRLF, quotes doubled) in UTF-8 with a BOM, so Excel reads umlauts
        /// right when the user opens it.
        /// </summary>
        public static string WriteCsv(List<List<string>> rows, string fileName)
        {
            string path = Path.Combine(NewFolder(), DestinationName(fileName, "table.csv"));
            var sb = new StringBuilder();
            foreach (var row in rows)
            {
                sb.Append(string.Join(",", row.Select(_csvField))).Append("\r\n");
            }
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
            return path;
        }

        private static string _csvField(string value)
        {
            value = value ?? "";
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n', ';' }) < 0) return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// The smallest valid SpreadsheetML package: content types, package rels, a workbook with
        /// one sheet and that sheet. Cells are inline strings, or numbers when the text is exactly
        /// a number's invariant form ("007" and "1,5" stay text).
        /// </summary>
        public static string WriteXlsx(List<List<string>> rows, string fileName)
        {
            string path = Path.Combine(NewFolder(), DestinationName(fileName, "table.xlsx"));
            var sheetData = new XElement(SheetNs + "sheetData");
            foreach (var row in rows)
            {
                var xr = new XElement(SheetNs + "row");
                foreach (var cell in row)
                {
                    string text = _xmlSafe(cell ?? "");
                    if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
                        && !double.IsNaN(number) && !double.IsInfinity(number)
                        && number.ToString("R", CultureInfo.InvariantCulture) == text)
                        xr.Add(new XElement(SheetNs + "c", new XElement(SheetNs + "v", text)));
                    else
                        xr.Add(new XElement(SheetNs + "c", new XAttribute("t", "inlineStr"),
                            new XElement(SheetNs + "is", new XElement(SheetNs + "t",
                                new XAttribute(XNamespace.Xml + "space", "preserve"), text))));
                }
                sheetData.Add(xr);
            }

            XNamespace types = "http://schemas.openxmlformats.org/package/2006/content-types";
            const string ml = "application/vnd.openxmlformats-officedocument.spreadsheetml.";
            using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                _addPart(zip, "[Content_Types].xml", new XElement(types + "Types",
                    new XElement(types + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                    new XElement(types + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                    new XElement(types + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", ml + "sheet.main+xml")),
                    new XElement(types + "Override", new XAttribute("PartName", "/xl/worksheets/sheet1.xml"), new XAttribute("ContentType", ml + "worksheet+xml"))));
                _addPart(zip, "_rels/.rels", _relationships("officeDocument", "xl/workbook.xml"));
                _addPart(zip, "xl/workbook.xml", new XElement(SheetNs + "workbook",
                    new XAttribute(XNamespace.Xmlns + "r", RelNs.NamespaceName),
                    new XElement(SheetNs + "sheets", new XElement(SheetNs + "sheet",
                        new XAttribute("name", "Sheet1"), new XAttribute("sheetId", "1"), new XAttribute(RelNs + "id", "rId1")))));
                _addPart(zip, "xl/_rels/workbook.xml.rels", _relationships("worksheet", "worksheets/sheet1.xml"));
                _addPart(zip, "xl/worksheets/sheet1.xml", new XElement(SheetNs + "worksheet", sheetData));
            }
            return path;
        }

        private static XElement _relationships(string type, string target)
        {
            return new XElement(PackageRelNs + "Relationships", new XElement(PackageRelNs + "Relationship",
                new XAttribute("Id", "rId1"), new XAttribute("Type", RelNs.NamespaceName + "/" + type), new XAttribute("Target", target)));
        }

        private static void _addPart(ZipArchive zip, string name, XElement root)
        {
            using (var stream = zip.CreateEntry(name).Open())
                new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(stream, SaveOptions.DisableFormatting);
        }

        // Control characters (Word's cell marks, \v line breaks) are not allowed in XML 1.0.
        private static string _xmlSafe(string text)
        {
            return new string(text.Where(c => System.Xml.XmlConvert.IsXmlChar(c) || char.IsSurrogate(c)).ToArray());
        }

        /// <summary>
        /// Rows of an inbound table file: an .xlsx (any zip; its first sheet) or a CSV whose
        /// delimiter is ',' or ';' (whichever the first line uses more; Excel writes ';' in
        /// locales with a decimal comma).
        /// </summary>
        public static List<List<string>> ReadTable(string path)
        {
            byte[] head = new byte[2];
            using (var f = File.OpenRead(path)) f.Read(head, 0, 2);
            var rows = head[0] == 'P' && head[1] == 'K' ? _readXlsx(path) : _readCsv(File.ReadAllText(path));
            if (rows.Count == 0)
                throw new OfficeToolArgumentException("The file " + Path.GetFileName(path) + " holds no table rows.");
            return rows;
        }

        private static List<List<string>> _readCsv(string text)
        {
            // Only delimiters outside quotes on the first record count.
            int commas = 0, semicolons = 0;
            bool inQuotes = false;
            foreach (char c in text)
            {
                if (c == '"') inQuotes = !inQuotes;
                else if (!inQuotes && (c == '\r' || c == '\n')) break;
                else if (!inQuotes && c == ',') commas++;
                else if (!inQuotes && c == ';') semicolons++;
            }
            char delimiter = semicolons > commas ? ';' : ',';

            var rows = new List<List<string>>();
            var row = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c != '"') field.Append(c);
                    else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else quoted = false;
                }
                else if (c == '"') quoted = true;
                else if (c == delimiter) { row.Add(field.ToString()); field.Clear(); }
                else if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    row.Add(field.ToString()); field.Clear();
                    rows.Add(row);
                    row = new List<string>();
                }
                else field.Append(c);
            }
            // A last line without a line break still counts; the empty tail after one does not.
            if (field.Length > 0 || row.Count > 0)
            {
                row.Add(field.ToString());
                rows.Add(row);
            }
            return rows;
        }

        private static List<List<string>> _readXlsx(string path)
        {
            using (var zip = new ZipArchive(File.OpenRead(path), ZipArchiveMode.Read))
            {
                XElement load(string name)
                {
                    var entry = zip.GetEntry(name);
                    if (entry == null) return null;
                    using (var s = entry.Open()) return XElement.Load(s);
                }

                var workbook = load("xl/workbook.xml")
                    ?? throw new OfficeToolArgumentException("The file " + Path.GetFileName(path) + " is neither a CSV nor an .xlsx workbook.");
                // The first sheet in workbook order, found through the workbook's relationships.
                var firstSheet = workbook.Descendants(SheetNs + "sheet").FirstOrDefault()
                    ?? throw new OfficeToolArgumentException("The workbook " + Path.GetFileName(path) + " has no sheet.");
                string relId = (string)firstSheet.Attribute(RelNs + "id");
                string target = load("xl/_rels/workbook.xml.rels")?.Elements(PackageRelNs + "Relationship")
                    .Where(r => (string)r.Attribute("Id") == relId).Select(r => (string)r.Attribute("Target")).FirstOrDefault()
                    ?? "worksheets/sheet1.xml";
                var sheet = load(target.StartsWith("/") ? target.Substring(1) : "xl/" + target)
                    ?? throw new OfficeToolArgumentException("The workbook " + Path.GetFileName(path) + " misses its first sheet.");

                // Rich-text runs are joined; phonetic hints (rPh) are not part of the text.
                var shared = (load("xl/sharedStrings.xml")?.Elements(SheetNs + "si") ?? Enumerable.Empty<XElement>())
                    .Select(si => string.Concat(si.Descendants(SheetNs + "t")
                        .Where(t => t.Parent.Name != SheetNs + "rPh").Select(t => t.Value)))
                    .ToList();

                var rows = new List<List<string>>();
                int lastRow = 0;
                foreach (var xr in sheet.Descendants(SheetNs + "row"))
                {
                    // Excel leaves empty rows out; gaps inside the table come back as empty rows.
                    int rowNumber = int.TryParse((string)xr.Attribute("r"), out int rn) ? rn : lastRow + 1;
                    while (rows.Count > 0 && lastRow + 1 < rowNumber) { rows.Add(new List<string>()); lastRow++; }
                    lastRow = rowNumber;

                    var row = new List<string>();
                    foreach (var xc in xr.Elements(SheetNs + "c"))
                    {
                        int column = _columnOf((string)xc.Attribute("r"), row.Count + 1);
                        while (row.Count < column - 1) row.Add("");
                        string type = (string)xc.Attribute("t");
                        string value = (string)xc.Element(SheetNs + "v") ?? "";
                        if (type == "s")
                            value = int.TryParse(value, out int si) && si >= 0 && si < shared.Count ? shared[si] : "";
                        else if (type == "inlineStr")
                            value = string.Concat(xc.Descendants(SheetNs + "t").Select(t => t.Value));
                        row.Add(value);
                    }
                    rows.Add(row);
                }
                return rows;
            }
        }

        // "C7" -> 3; a cell without a reference follows the one before it.
        private static int _columnOf(string reference, int next)
        {
            int column = 0;
            foreach (char c in reference ?? "")
            {
                if (c < 'A' || c > 'Z') break;
                column = column * 26 + (c - 'A' + 1);
            }
            return column > 0 ? column : next;
        }

        /// <summary>
        /// Does the call bring a file in? Any of the four inbound forms counts, even before
        /// ResolveInbound has checked it.
        /// </summary>
        public static bool HasInbound(OfficeToolCall call)
        {
            return call.HasProperty("fileId") || call.HasProperty("path")
                   || call.HasProperty("_tempPath") || call.HasProperty("_contentBase64");
        }

        /// <summary>
        /// The local path of the call's inbound file: the pane's download of fileId (_tempPath),
        /// inline _contentBase64 written to a new "melnoria-export-" folder (the caller owns and
        /// deletes it), or an existing local path.
        /// </summary>
        public static string ResolveInbound(OfficeToolCall call)
        {
            string temp = call.GetString("_tempPath");
            if (!string.IsNullOrWhiteSpace(temp))
            {
                if (!File.Exists(temp))
                    throw new OfficeToolArgumentException("The downloaded file is gone: " + temp);
                return temp;
            }

            string base64 = call.GetString("_contentBase64");
            if (!string.IsNullOrWhiteSpace(base64))
            {
                byte[] bytes;
                try { bytes = Convert.FromBase64String(base64); }
                catch (FormatException) { throw new OfficeToolArgumentException("_contentBase64 is not valid base64."); }
                string staged = Path.Combine(NewFolder(),
                    DestinationName(call.GetString("fileName") ?? call.GetString("name"), "inbound.bin"));
                File.WriteAllBytes(staged, bytes);
                return staged;
            }

            string path = call.GetString("path");
            if (!string.IsNullOrWhiteSpace(path))
            {
                if (!File.Exists(path))
                    throw new OfficeToolArgumentException("path '" + path + "' does not exist.");
                return path;
            }

            string fileId = call.GetString("fileId");
            if (!string.IsNullOrWhiteSpace(fileId))
                throw new OfficeToolArgumentException("fileId=" + fileId + " was not downloaded, so there is no file to read.");
            throw new OfficeToolArgumentException("fileId is required for " + call.ToolName + " action=" + call.Action + ".");
        }

        /// <summary>
        /// The first picture file (by name) anywhere under the folder: a filtered-HTML export puts
        /// its pictures into a "*_files" subfolder beside the page. Null when there is none.
        /// </summary>
        public static string FirstImageInFolder(string folder)
        {
            if (!Directory.Exists(folder)) return null;
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
        }

        /// <summary>
        /// The saved file behind an open document: FullName when it is a local file, else
        /// Path + Name. A document never saved (or only in the cloud) has no file to copy.
        /// </summary>
        public static string RequireExistingDocumentPath(string fullName, string path, string name, string unsavedMessage)
        {
            if (!string.IsNullOrWhiteSpace(fullName) && File.Exists(fullName)) return fullName;
            if (!string.IsNullOrWhiteSpace(path) && !string.IsNullOrWhiteSpace(name))
            {
                string combined = Path.Combine(path, name);
                if (File.Exists(combined)) return combined;
            }
            throw new OfficeToolArgumentException(unsavedMessage
                ?? "'" + name + "' is not saved as a local file yet. Save it first, then export again.");
        }

        /// <summary>
        /// Copies the file into a new export folder. The source is read with sharing open, because
        /// the host keeps its own document open while the copy is taken.
        /// </summary>
        public static string CopyToExportFolder(string source, string fileName)
        {
            string destination = Path.Combine(NewFolder(), DestinationName(fileName, Path.GetFileName(source)));
            using (var from = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var to = File.Create(destination))
                from.CopyTo(to);
            return destination;
        }
    }
}
