/*
 * Turns sheet and slide data into short text lines that describe structure. HeaderVerdict judges
 * row 1 from per-cell kind strings of the first two rows. PlaceholderName maps placeholder type
 * numbers to words. The inventory and scan-note helpers format counts, with the inventory lines
 * handed to ObjectInventory.Line along with a fallback note. FillBandList does most of the work:
 * _fillRuns splits each row of a colour matrix into runs of equal paint, and runs that repeat with
 * the same columns and colour on the next row extend one band. Each band is then written as an
 * A1-style token by _bandToken and _colLetters. The class keeps no state beyond its constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// Text helpers that describe a sheet's or a slide deck's structure: the header-row
    /// guess over cell kinds, placeholder names, object inventory lines and fill bands.
    /// </summary>
    internal static class SheetStructure
    {
        /// <summary>
        /// HeaderVerdict compares against these two kind strings only; any other kind string counts
        /// as a value.
        /// </summary>
        public const string KindText = "text";
        public const string KindEmpty = "empty";
        public const string NoSheetObjectsNote = "cells only — no tables, pivots or charts on this sheet";
        public const string NoSlideObjectsNote = "text only — no tables, charts or pictures in the scanned slides";

        public static string HeaderVerdict(IReadOnlyList<string> firstRowKinds, IReadOnlyList<string> secondRowKinds)
        {
            // Counts the non-empty cells. For ["text","empty","empty"], filled is 1, so the title
            // check below fires because the row has more than one cell.
            int filled = firstRowKinds.Count(kind => kind != KindEmpty);
            if (filled == 0)
                return "~none — row 1 is empty";
            // This check comes before the title check, so a row holding a lone value reads as
            // data, not as a title.
            if (firstRowKinds.Any(kind => kind != KindText && kind != KindEmpty))
                return "~none — row 1 already contains values, so it reads as data";
            // A one-cell row with filled == 1 skips this check and goes on to the second-row
            // tests.
            if (filled == 1 && firstRowKinds.Count > 1)
                return "~none — row 1 has a single filled cell, which reads as a title";
            // If row 2 is missing or blank, row 1 can only be guessed as a header.
            if (secondRowKinds.Count == 0 || secondRowKinds.All(kind => kind == KindEmpty))
                return "~row1 (uncertain — there is no data row below to compare against)";
            // A text row 1 over a row 2 that has at least one non-text, non-empty kind is the
            // confident header case.
            if (secondRowKinds.Any(kind => kind != KindText && kind != KindEmpty))
                return "~row1 — a text row above values";
            return "~row1 (uncertain — the row below is text as well)";
        }

        /// <summary>
        /// Human names for the placeholder types a slide shape can carry —
        /// what turns an enum number into a word a model recognises as a text frame.
        /// </summary>
        public static string PlaceholderName(int placeholderType)
        {
            // Numbers 1 to 18 have fixed names; any other number falls through to "placeholder"
            // plus the number, so 19 gives "placeholder19".
            switch (placeholderType)
            {
                case 1: return "title";
                case 2: return "body";
                case 3: return "centerTitle";
                case 4: return "subtitle";
                case 5: return "verticalTitle";
                case 6: return "verticalBody";
                case 7: return "object";
                case 8: return "chart";
                case 9: return "bitmap";
                case 10: return "mediaClip";
                case 11: return "orgChart";
                case 12: return "table";
                case 13: return "slideNumber";
                case 14: return "header";
                case 15: return "footer";
                case 16: return "date";
                case 17: return "verticalObject";
                case 18: return "picture";
                default: return $"placeholder{placeholderType}";
            }
        }

        /// <summary>
        /// The object inventory line for a sheet — or "no tables, pivots or charts on
        /// this sheet" when there are none.
        /// </summary>
        public static string SheetInventoryLine(params (string Kind, int Count, string? Dim)[] kinds)
            => ObjectInventory.Line(kinds, NoSheetObjectsNote);

        /// <summary>
        /// The object inventory line for the scanned slides — or "no tables, charts or
        /// pictures in the scanned slides" when there are none.
        /// </summary>
        public static string SlideInventoryLine(params (string Kind, int Count, string? Dim)[] kinds)
            => ObjectInventory.Line(kinds, NoSlideObjectsNote);

        /// <summary>
        /// How much of the deck a scan counted — one honest note instead of a
        /// clamped number.
        /// </summary>
        public static string ScanNote(int scanned, int total)
            => scanned < total
                ? $"covers the first {scanned} of {total} slides — later slides are not counted"
                : $"covers all {total} slides";

        /// <summary>
        /// Merges same-coloured horizontal runs of a fill matrix into rectangular bands
        /// that continue down equal rows, listed as A1:B3:#RRGGBB tokens.
        /// </summary>
        public static string FillBandList(
            IReadOnlyList<IReadOnlyList<string>> rows,
            int originRow,
            int originCol,
            int maxBands,
            out int hidden)
        {
            // Origins are 1-based sheet coordinates, while band coordinates are 0-based offsets
            // into rows, so the two are added in _bandToken.
            if (originRow < 1) throw new ArgumentOutOfRangeException(nameof(originRow), originRow, "origin row is 1-based");
            if (originCol < 1) throw new ArgumentOutOfRangeException(nameof(originCol), originCol, "origin column is 1-based");
            if (maxBands < 1) throw new ArgumentOutOfRangeException(nameof(maxBands), maxBands, "at least one band");
            // done holds finished bands in the order they closed; open holds bands whose last row
            // is the previous row.
            var done = new List<(int R1, int C1, int R2, int C2, string Color)>();
            var open = new List<(int R1, int C1, int R2, int C2, string Color)>();
            for (int r = 0; r < rows.Count; r++)
            {
                var runs = _fillRuns(rows[r]);
                // Marks runs already used to extend a band, so one run never continues two bands.
                var runUsed = new bool[runs.Count];
                var stillOpen = new List<(int R1, int C1, int R2, int C2, string Color)>();
                foreach (var band in open)
                {
                    // An open band continues only if a run on this row starts and ends in the same
                    // columns and has the same colour (ignoring case). A wider or narrower run
                    // closes the band and starts a new one.
                    int index = -1;
                    for (int k = 0; k < runs.Count; k++)
                        if (!runUsed[k] && runs[k].a == band.C1 && runs[k].b == band.C2 &&
                            string.Equals(runs[k].color, band.Color, StringComparison.OrdinalIgnoreCase) &&
                            band.R2 == r - 1) { index = k; break; }
                    if (index >= 0)
                    {
                        runUsed[index] = true;
                        // The band keeps its start row and moves its end row to r. For example,
                        // "#FF0000" in columns 0–1 on rows 0 and 1 gives the band (0,0)-(1,1),
                        // written A1:B2 at origin 1,1.
                        stillOpen.Add((band.R1, band.C1, r, band.C2, band.Color));
                    }
                    else done.Add(band);
                }
                // Runs that extended no band start new single-row bands.
                for (int k = 0; k < runs.Count; k++)
                    if (!runUsed[k])
                        stillOpen.Add((r, runs[k].a, r, runs[k].b, runs[k].color));
                open = stillOpen;
            }
            // Bands still open after the last row are added after the closed ones, so output order
            // is closing order, not position.
            done.AddRange(open);
            // hidden counts the bands cut off by maxBands. It is set before the "none" return, so
            // it is 0 for an empty result.
            hidden = Math.Max(0, done.Count - maxBands);
            if (done.Count == 0) return "none";
            return string.Join("|", done.Take(maxBands).Select(band => _bandToken(band.R1, band.C1, band.R2, band.C2, band.Color, originRow, originCol)));
        }

        /// <summary>
        /// Each run is (first column, last column, normalized colour). A null row gives no runs,
        /// and unpainted cells break runs.
        /// </summary>
        static List<(int a, int b, string color)> _fillRuns(IReadOnlyList<string> row)
        {
            var runs = new List<(int a, int b, string color)>();
            if (row == null) return runs;
            int start = 0;
            while (start < row.Count)
            {
                if (!_isPaint(row[start])) { start++; continue; }
                var norm = _normFill(row[start]);
                int end = start;
                // The run grows while the following cells hold the same normalized paint.
                start = end + 1;
                while (start < row.Count && _sameFill(row[start], norm)) start++;
                runs.Add((end, start - 1, norm));
            }
            return runs;
        }

        /// <summary>
        /// Blank values, "none", "white", white hex in any case, and anything that is not six hex
        /// digits after an optional '#' count as unpainted.
        /// </summary>
        static bool _isPaint(string? color)
        {
            if (string.IsNullOrWhiteSpace(color)) return false;
            string value = color!.Trim();
            if (value.Equals("none", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("white", StringComparison.OrdinalIgnoreCase)) return false;
            var hex = value.StartsWith("#", StringComparison.Ordinal) ? value : "#" + value;
            return hex.Length == 7 && !hex.Equals("#FFFFFF", StringComparison.OrdinalIgnoreCase) && _isHex(hex);
        }

        static bool _isHex(string hex)
        {
            // Starts at index 1 to skip the '#' that _isPaint always adds first.
            for (int i = 1; i < hex.Length; i++)
            {
                char ch = hex[i];
                bool ok = (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F');
                if (!ok) return false;
            }
            return true;
        }

        static bool _sameFill(string? color, string norm)
            => _isPaint(color) && string.Equals(_normFill(color), norm, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Adds '#' and uppercases, so "ff0000" and "#FF0000" join one run.
        /// </summary>
        static string _normFill(string color)
        {
            string value = (color ?? "").Trim();
            if (!value.StartsWith("#", StringComparison.Ordinal)) value = "#" + value;
            return value.ToUpperInvariant();
        }

        /// <summary>
        /// A single-cell band drops the range part. With origin row 3, column 2 and offsets
        /// (0,1)-(0,1), the token is "C3:" plus the colour.
        /// </summary>
        static string _bandToken(int r1, int c1, int r2, int c2, string color, int originRow, int originCol)
        {
            var a = $"{_colLetters(originCol + c1)}{originRow + r1}";
            var b = $"{_colLetters(originCol + c2)}{originRow + r2}";
            return (a == b ? a : a + ":" + b) + ":" + color;
        }

        /// <summary>
        /// Converts to letters in bijective base 26: 28 becomes 27, giving 'B', then 0, giving 'A',
        /// for "AB". Zero or a negative number gives an empty string.
        /// </summary>
        internal static string _colLetters(int col)
        {
            string letters = "";
            while (col > 0)
            {
                col--;
                letters = (char)('A' + (col % 26)) + letters;
                col /= 26;
            }
            return letters;
        }
    }
}
