/*
 * Builds a plain-text, one-fact-per-line summary of a Word document passed as a late-bound COM
 * object. A revision map is read first and passed to the paragraph, table, inventory and
 * deleted-kind readers, so Track Changes deletions are counted apart from live content. Paragraphs
 * are read once, and that list feeds the heading, candidate and style sections. These sections
 * follow the counts, the inventory and the list of other open documents. Empty sections print
 * "(none)", and truncated heading lists end with a count of what was left out.
 */
using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class OfficeDigests
    {
        /// <summary>The small @office_info digest for Word documents.</summary>
        public static string BuildWord(dynamic doc)
        {
            var revisionMap = WordRevisionMap.Read(doc);
            int paragraphTotal = (int)doc.Paragraphs.Count;
            int deletedParagraphs = 0;
            // deletedParagraphs is filled through the out parameter and later subtracted from the
            // raw paragraph count to size the scanned range.
            var paragraphs = _readWordParagraphs(doc, paragraphTotal, revisionMap, out deletedParagraphs);
            var sharedTexts = WordStructure.SharedTexts(paragraphs);
            var liveTables = WordTargets.LiveTableIndexes(doc, revisionMap);
            // Tables the revision map does not count as live are treated as deleted; for example,
            // 5 tables with 4 live indexes give deletedTables = 1.
            int deletedTables = (int)doc.Tables.Count - liveTables.Count;

            string name = _safe(doc.Name);
            var lines = new List<string>
            {
                "document=" + name,
                $"paragraphs={paragraphs.Count}",
                $"trackRevisions={_bool(doc.TrackRevisions)}",
                $"showRevisions={_bool(doc.ShowRevisions)}",
                $"revisions={(int)doc.Revisions.Count}",
                $"sections={(int)doc.Sections.Count}",
                "inventory: " + WordStructure.InventoryLine(_wordObjectKinds(doc, revisionMap)),
            };

            // The deleted paragraph and table counts gathered above are passed in here.
            var revisionDeleted = _revisionDeletedKinds(doc, revisionMap, deletedParagraphs, deletedTables);
            if (revisionDeleted.Count > 0)
            {
                lines.Add("revisionDeleted: " + string.Join(" ", revisionDeleted)
                    + " (Track Changes markup — hidden in Final view, omitted from reads)");
            }

            // Every other open document, before the per-document reads below —
            // a document ref beats a window switch, and this makes the catalogue
            // knowable without first mis-targeting one.
            List<string> otherOpen = new List<string>();
            foreach (string docName in InProcessOffice.ListOpenWordDocumentNames(
                (object)doc.Application, name))
            {
                // The current document is dropped by a case-insensitive name match, so it never
                // lists itself as another open document.
                if (!string.Equals(docName, name, StringComparison.OrdinalIgnoreCase))
                {
                    otherOpen.Add(docName);
                }
            }
            if (otherOpen.Count > 0)
            {
                lines.Add("otherOpenDocuments: "
                    + string.Join(", ", otherOpen)
                    + " — pass document=<name> on a word_* call to read or write"
                    + " that file without switching the pane");
            }

            // On a document without outline levels the heading list is simply
            // empty — the derived candidates below are offered as guesses.
            lines.Add("headings:");
            int headingTotal = 0;
            var heads = WordStructure.HeadingLines(paragraphs, sharedTexts, out headingTotal);
            // Derived candidates are computed only when no real outline-level heading exists, so
            // the two lists never appear together.
            if (heads.Count == 0)
            {
                lines.Add("  (none) — no paragraph carries an outline level, so "
                    + "Word itself knows no structure here. This is not the same "
                    + "as the document having none.");
                int candidateTotal = 0;
                var candidates = WordStructure.DerivedHeadingLines(paragraphs, sharedTexts, out candidateTotal);
                if (candidates.Count > 0)
                {
                    lines.Add($"headingCandidates: {candidateTotal} found, derived from formatting rather "
                        + "than from styles — treat as a guess and verify before acting on it");
                    lines.AddRange(candidates);
                    // With candidateTotal 30 and 20 lines returned, this adds "10 further
                    // candidates not shown".
                    if (candidateTotal > candidates.Count)
                    {
                        lines.Add($"  ... {candidateTotal - candidates.Count} further candidates not shown");
                    }
                }
            }
            else
            {
                lines.AddRange(heads);
                // headingTotal counts every heading found, while heads holds only the lines
                // returned, so the difference is what was cut.
                if (headingTotal > heads.Count)
                    lines.Add($"  ... {headingTotal - heads.Count} further headings not shown "
                        + "— reach them with word_content action=search");
            }

            lines.Add("tables:");
            var tables = _wordTables(doc, revisionMap);
            if (tables.Count == 0) lines.Add("  (none)");
            else lines.AddRange(tables);

            lines.Add("stylesInUse:");
            var styles = WordStructure.StyleLines(paragraphs);
            if (styles.Count == 0) lines.Add("  (none)");
            else lines.AddRange(styles);

            // Deleted paragraphs are subtracted so the note compares live paragraphs only; for
            // example, 1200 total with 50 deleted gives 1150.
            int scanned = paragraphTotal - deletedParagraphs;
            // The note appears only when the live count exceeds ScanParagraphs, warning that the
            // headings, candidates and styles above describe only the first part of the document.
            if (scanned > ScanParagraphs)
            {
                lines.Add($"notShown: only the first {ScanParagraphs} of {scanned} live paragraphs were "
                    + "scanned for this digest — headings, candidates and styles above describe that part only");
            }
            lines.Add("Use this digest for overview. For a specific passage use "
                + "word_content action=search or word_table action=list/get — do not invent refs.");
            // Lines are joined with "\n" and no trailing newline.
            return string.Join("\n", lines);
        }
    }
}
