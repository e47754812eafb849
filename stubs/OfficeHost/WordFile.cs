/*
 * Opens documents by reading the paragraph text of a .docx's word/document.xml, or a file's lines
 * when it is not a zip archive. Opening adds the document and a window for it, and closing removes
 * both, so the document list and the application's windows stay in step.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace OfficeHost
{
    /// <summary>The open documents; Open reads a file's paragraphs (a .docx's w:p text, any other file's lines).</summary>
    public sealed class WordDocuments : OfficeCollection<WordDocument>
    {
        private readonly WordApplication _application;

        internal WordDocuments(WordApplication application)
        {
            _application = application;
        }

        public WordDocument Open(string fileName, object confirmConversions = null, object readOnly = null, object addToRecentFiles = null,
            object passwordDocument = null, object passwordTemplate = null, object revert = null, object writePasswordDocument = null,
            object writePasswordTemplate = null, object format = null, object encoding = null, object visible = null)
        {
            if (!File.Exists(fileName))
                throw new FileNotFoundException("Sorry, we couldn't find your file.", fileName);
            var document = Add(new WordDocument(_application, Path.GetFileName(fileName), ReadParagraphs(fileName)) { Path = Path.GetDirectoryName(fileName) });
            _application.Windows.Add(new WordWindow(document));
            return document;
        }

        internal static string[] ReadParagraphs(string fileName)
        {
            try
            {
                using (var zip = ZipFile.OpenRead(fileName))
                using (var stream = zip.GetEntry("word/document.xml").Open())
                {
                    XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
                    return XDocument.Load(stream).Descendants(w + "p")
                        .Select(p => string.Concat(p.Descendants(w + "t").Select(t => t.Value))).ToArray();
                }
            }
            catch (InvalidDataException)
            {
                return File.ReadAllLines(fileName);
            }
        }

        internal void Close(WordDocument document)
        {
            Items.Remove(document);
            _application.Windows.Close(document);
        }
    }

    public sealed partial class WordDocument
    {
        /// <summary>The folder of a document opened from a file; empty while unsaved.</summary>
        public string Path { get; internal set; } = "";

        /// <summary>-1 wdNoProtection, 1 comments only, 3 read only.</summary>
        public int ProtectionType { get; private set; } = -1;

        /// <summary>
        /// The password is ignored, and Unprotect never checks one, unlike Word, where Unprotect
        /// fails without the right password.
        /// </summary>
        public void Protect(int Type, object NoReset = null, object Password = null, object UseIRM = null, object EnforceStyleLock = null) =>
            ProtectionType = Type;

        public void Unprotect(object password = null) => ProtectionType = -1;

        /// <summary>2 wdStatisticPages: no page layout here, so one page plus one per page or section break.</summary>
        public int ComputeStatistics(int statistic, object includeFootnotesAndEndnotes = null) =>
            statistic == 2 ? 1 + Main.Text.Count(c => c == '\f') : throw new ArgumentException("Only the page count is kept.");

        /// <summary>Nothing is laid out or rendered here: the export is a blank one-page PDF.</summary>
        public void ExportAsFixedFormat(string outputFileName, int exportFormat, bool openAfterExport = false, object optimizeFor = null,
            object range = null, object from = null, object to = null, object item = null, object includeDocProps = null,
            object keepIrm = null, object createBookmarks = null, object docStructureTags = null, object bitmapMissingFonts = null,
            object useIso19005 = null)
        {
            File.WriteAllText(outputFileName, "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n"
                + "2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 612 792]>>endobj\n"
                + "trailer<</Root 1 0 R>>\n%%EOF\n");
        }

        /// <summary>The styles a file names (a .docx's word/styles.xml) that this document lacks are added.</summary>
        public void CopyStylesFromTemplate(string template)
        {
            try
            {
                using (var zip = ZipFile.OpenRead(template))
                using (var stream = zip.GetEntry("word/styles.xml")?.Open())
                {
                    if (stream == null)
                        return;
                    XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
                    foreach (var name in XDocument.Load(stream).Descendants(w + "style").Select(s => (string)s.Element(w + "name")?.Attribute(w + "val")))
                        if (name != null && Styles.Find(name) == null)
                            Styles.Add(name, 1);
                }
            }
            catch (InvalidDataException)
            {
            }
        }

        public void Close(object saveChanges = null, object originalFormat = null, object routeDocument = null) =>
            ((WordDocuments)Application.Documents).Close(this);

        /// <summary>
        /// The body is empty in this stub, unlike Word, where this makes the document's window the
        /// active one.
        /// </summary>
        public void Activate()
        {
        }
    }
}
