/*
 * Holds count limits as private constants, which every part of this partial static class can read:
 * tables, sheets, slides, header cells, scanned paragraphs, sample rows and fill sizes.
 */
using System.IO.Compression;
using X = System.Xml.Linq.XElement;
using N = System.Xml.Linq.XNamespace;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class OfficeDigests
    {
        private const int MaxTables = 20;
        private const int MaxSheets = 40;
        private const int MaxSlides = 60;
        private const int MaxHeaderCells = 12;
        private const int ScanParagraphs = 1200;
        private const int TypeSampleRows = 8;

        private const int MaxFillRows = 40;
        private const int MaxFillCols = 16;
        private const int MaxFillBands = 8;
        /// <summary>
        /// Word's automation interface reports Boolean true as -1, not 1.
        /// </summary>
        private const int WordTrue = -1;
    }
}
