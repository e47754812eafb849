/*
 * Turns a tool target into the list of Word ranges it addresses. Giving only in= selects a whole
 * table. Otherwise find= locates matching paragraphs, optionally limited to one table and to text
 * after a scope heading. From there, expect=all returns every match, findEnd= stretches the chosen
 * paragraph to a later one, and table-only tools get the filtering table. Any target that the
 * tool's allowed kinds cannot serve raises an argument error.
 */
using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools;

internal static partial class WordTargets
{
    private static List<dynamic> _resolveAnchor(
        dynamic doc,
        OfficeToolTarget target,
        string toolLabel,
        string[] allowedKinds)
    {
        // The kind codes "p" and "t" decide whether paragraph results and table results may be
        // returned.
        bool paragraphsAllowed = _allows(allowedKinds, "p");
        bool tablesAllowed = _allows(allowedKinds, "t");

        // When there is no quote, in= alone names a table and its whole range is the answer. A
        // table-only request from a tool that rejects tables falls through to the error below.
        if (target.Find.Length == 0 && target.In.Length > 0 && tablesAllowed)
        {
            int tableIndex = _resolveTableIndex(doc, target);
            List<dynamic> result = new List<dynamic>();
            result.Add(doc.Tables.Item(tableIndex).Range);
            return result;
        }

        if (target.Find.Length == 0)
        {
            throw OfficeToolArgumentException.ForRule(
                "REF_FROM_READ",
                toolLabel + ": find= is required (quote from the document), unless in= alone addresses a table.");
        }

        int scopeStart = _scopeStart(doc, target.Scope, target.Match);
        // This index narrows the paragraph search to a single table. Null means the search covers
        // the document from scopeStart onward.
        int? tableIndexFilter = target.In.Length > 0
            ? _resolveTableIndex(doc, target)
            : (int?)null;

        dynamic matches = _findParagraphIndexes(
            doc,
            target.Find,
            scopeStart,
            tableIndexFilter,
            target.Match);
        if (matches.Count == 0)
        {
            throw OfficeToolArgumentException.ForRule(
                "REF_FROM_READ",
                "No paragraph " + WordAnchors.DescribeMatchMode(target.Find, target.Match)
                + " '" + Shorten(target.Find, 80) + "'"
                + (target.In.Length > 0 ? " in table in≈" + Shorten(target.In, 40) : "")
                + (target.Scope.Length > 0 ? " after heading '" + Shorten(target.Scope, 40) + "'" : "")
                + ". Copy the quote from a read, or set match=contains to search inside paragraph text.");
        }

        if (target.ExpectsAll)
        {
            if (!paragraphsAllowed)
            {
                throw OfficeToolArgumentException.ForRule(
                    "REF_FROM_READ",
                    toolLabel + " does not accept expect=all.");
            }
            List<dynamic> all = new List<dynamic>();
            // Every match becomes its own paragraph range, so occurrence selection and findEnd are
            // skipped.
            foreach (dynamic index in matches)
            {
                all.Add(_paragraphRange(doc, (int)index));
            }
            return all;
        }

        // Occurrence selection gets a delegate so it can read any candidate paragraph's text by
        // its index.
        int chosen = WordAnchors.PickOccurrence(
            matches,
            target.Occurrence,
            target.Find,
            new Func<int, string>(delegate(int i) { return ReadText(_paragraphRange(doc, i)); }));
        dynamic paragraphRange = _paragraphRange(doc, chosen);

        if (target.FindEnd.Length > 0)
        {
            if (!paragraphsAllowed)
            {
                throw OfficeToolArgumentException.ForRule(
                    "REF_FROM_READ",
                    toolLabel + " does not accept paragraph spans (findEnd).");
            }
            // The end search begins at the chosen paragraph's start, so findEnd may match that
            // same paragraph. It keeps the table filter but passes no match mode, and only the
            // first hit is used.
            dynamic endMatches = _findParagraphIndexes(
                doc,
                target.FindEnd,
                (int)paragraphRange.Start,
                tableIndexFilter);
            if (endMatches.Count == 0)
            {
                throw OfficeToolArgumentException.ForRule(
                    "REF_FROM_READ",
                    "findEnd '" + Shorten(target.FindEnd, 80) + "' not found after find.");
            }
            dynamic endRange = _paragraphRange(doc, endMatches[0]);
            if ((int)endRange.Start < (int)paragraphRange.Start)
            {
                throw new OfficeToolArgumentException(
                    "findEnd must come after find in the document.");
            }
            List<dynamic> span = new List<dynamic>();
            // The span runs from the start of the find paragraph to the end of the findEnd
            // paragraph, so both are included.
            span.Add(doc.Range(paragraphRange.Start, endRange.End));
            return span;
        }

        // A table-only tool given find= with in= gets the whole table. The quote only has to occur
        // inside it.
        if (!paragraphsAllowed && tablesAllowed && tableIndexFilter.HasValue)
        {
            int tableIndex = tableIndexFilter.GetValueOrDefault();
            List<dynamic> result = new List<dynamic>();
            result.Add(doc.Tables.Item(tableIndex).Range);
            return result;
        }

        if (!paragraphsAllowed)
        {
            throw OfficeToolArgumentException.ForRule(
                "REF_FROM_READ",
                toolLabel + " cannot address a paragraph with find=. Use in= for a table, or a tool that accepts paragraphs.");
        }

        // By default the result is the single chosen paragraph.
        List<dynamic> single = new List<dynamic>();
        single.Add(paragraphRange);
        return single;
    }
}
