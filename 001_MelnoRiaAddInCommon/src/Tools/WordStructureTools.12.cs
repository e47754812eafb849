/*
 * Helpers for Word structure edits: a guard that rejects inserts inside tables, a delete that
 * returns a collapsed insertion point, and parsers for alignment and color text.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace MelnoRia.AddIn.Common.Tools {
    internal static partial class WordStructureTools {

        /// <summary>
        /// Returns silently unless the range is inside a table; otherwise it throws a rule error
        /// naming word_table create.
        /// </summary>
        private static void _rejectNestedTableInsert(dynamic doc, dynamic range) {
            if (!WordTargets.IsInsideTable(range)) {
                return;
            }

            // An index of zero or below falls back to a generic header hint instead of a table
            // anchor.
            int index = WordTableSpans.Build(doc).TableIndexAt((int)range.Start);
            string anchor = index <= 0 ? "in=\"header…\"" : WordTargets.TableAnchor(doc, index);
            throw OfficeToolArgumentException.ForRule(
                "TABLE_TOOL_FOR_TABULAR",
                "That ref sits inside an existing table — nesting is not allowed. " +
                "To replace the table use word_table action=create " + anchor +
                " rows=... (do not delete first)."
            );
        }

        private static dynamic _deleteRangeKeepPoint(dynamic doc, dynamic range) {
            // Start is saved first so the returned empty range sits where the deleted content
            // began, ready for inserting.
            var start = (int)range.Start;
            range.Delete();
            return doc.Range(start, start);
        }

        private static int _parseParagraphAlignment(string alignment) {
            // Input is trimmed and lowercased, so " Center " gives 1, and "centre" is accepted as
            // well.
            switch (alignment.Trim().ToLowerInvariant()) {
                case "left":
                    return 0;
                case "center":
                case "centre":
                    return 1;
                case "right":
                    return 2;
                case "justify":
                    return 3;
                default:
                    throw new OfficeToolArgumentException(
                        $"alignment '{alignment}' is unknown. Allowed: left, center, right, justify."
                    );
            }
        }

        private static int _parseWdColor(string raw) {
            return WordShadingColor.Parse(raw);
        }
    }
}
