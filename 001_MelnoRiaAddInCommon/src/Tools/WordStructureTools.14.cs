/*
 * Handles the table_of_contents tool for Word by checking the action and properties, then running
 * list, create, update or delete against the document's TablesOfContents collection. list and get
 * share one path that reports every table's state. create inserts at one resolved range and
 * reports whether the new field holds any entries. update, apply and delete first resolve a
 * 1-based index, and every action that changes the document returns a preview message first when
 * previewing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// Word tool family that keeps the legacy action-multiplexed COM
    /// shape: table_of_contents list/get/create/update/delete.
    /// </summary>
    internal static partial class WordStructureTools
    {
        private static OfficeToolExecutionResult _toc(OfficeToolCall call, dynamic doc, dynamic selection)
        {
            // "apply" is accepted here and takes the same branch as "update".
            call.RequireAction("list", "get", "create", "update", "delete", "apply");
            call.ValidateProperties("index", "levels", "useHyperlinks",
                "updatePageNumbers", "updateEntire", "position");
            // The count is read before any insertion, so index checks for update and delete use
            // the number of tables at call start.
            int count = (int)doc.TablesOfContents.Count;

            if (call.Action == "list" || call.Action == "get")
            {
                // An empty document is a failure rather than "tocs=0"; get does not use an index
                // and reports all tables like list.
                if (count == 0)
                    return OfficeToolExecutionResult.Fail(
                        "No table of contents in the document.");
                var lines = new List<string> { "tocs=" + count };
                for (int i = 1; i <= count; i++)
                    lines.Add("index=" + i + ": " + _tocState(doc, i));
                return OfficeToolExecutionResult.Ok(string.Join("\n", lines));
            }

            if (call.Action == "create")
            {
                int levels = call.GetInt("levels", 3);
                // Zero or negative levels fall back to 3, so levels=0 previews "TOC levels 1-3";
                // larger values are passed on unchanged.
                if (levels < 1) levels = 3;
                bool useHyperlinks;
                // Hyperlinks stay on unless a value is read and it is false.
                bool useHyperlinksRequested = !call.TryGetBool("useHyperlinks",
                    out useHyperlinks) || useHyperlinks;
                // The insertion range is resolved before the preview check, so a bad position
                // fails even in preview mode.
                object position = _singleInsertRange(doc, selection, call,
                    "a document has one table of contents");
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview(
                        "would insert TOC levels 1-" + levels);

                // TOC field entries only match paragraphs whose style
                // the TOC field is configured to collect.
                int headingParagraphs = (int)_countHeadingParagraphs(doc, levels);

                // Builds from heading styles 1 through levels, with page numbers included and
                // right-aligned, and hyperlinks per the flag above.
                dynamic created = doc.TablesOfContents.Add(position, true, 1, levels,
                    Type.Missing, Type.Missing, true, true,
                    Type.Missing, useHyperlinksRequested, true, true);
                // The collection is in document order, so the new table's index counts the tables
                // that start before it.
                int tocIndex = 1;
                // With tables starting at 10 and 500 and the new one at 200, only the table at 10
                // starts earlier, so tocIndex ends at 2.
                for (int i = 1; i <= (int)doc.TablesOfContents.Count; i++)
                    if ((int)doc.TablesOfContents.Item(i).Range.Start < (int)created.Range.Start) tocIndex++;

                // Fill page numbers/links, then read back the field text.
                // Update failures are swallowed here; an empty or failed field then shows up
                // through the text check below.
                try { created.Update(); } catch { }
                string built = "";
                try
                {
                    // A null field text becomes an empty string, so the checks below need no null
                    // guard.
                    built = (Convert.ToString(created.Range.Text) ?? "").Trim();
                }
                catch { }

                // The result counts as empty when no heading paragraphs were found, the text is
                // blank, or it holds the English or German no-entries text or an error marker; it
                // still returns Ok, with a hint.
                if (headingParagraphs == 0 || built.Length == 0 ||
                    built.IndexOf("No table of contents",
                        StringComparison.OrdinalIgnoreCase) >= 0 ||
                    built.IndexOf("kein Inhaltsverzeichnis",
                        StringComparison.OrdinalIgnoreCase) >= 0 ||
                    built.IndexOf("Fehler!",
                        StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return OfficeToolExecutionResult.Ok(
                        "tocCreated index=" + tocIndex +
                        " empty=true headingParagraphs=" + headingParagraphs +
                        " " +
                        "TOC field is empty — apply Word styles Heading 1.." +
                        levels + " to body paragraphs " +
                        "(word_style action=apply per heading find=), " +
                        "then word_toc action=update index=" + tocIndex + ".");
                }
                return OfficeToolExecutionResult.Ok(
                    "tocCreated index=" + tocIndex +
                    " empty=false headingParagraphs=" + headingParagraphs);
            }

            // Every action that reaches here needs an index from 1 to count.
            int index = WordTargets.RequireIndex(call, count, _label(call),
                "table of contents");
            dynamic toc = doc.TablesOfContents.Item(index);

            if (call.Action == "update" || call.Action == "apply")
            {
                bool updatePageNumbers, updateEntire;
                // Only page numbers are refreshed when updatePageNumbers is true and updateEntire
                // is not true; any other case rebuilds the whole table.
                bool pageStyle = call.TryGetBool("updatePageNumbers",
                    out updatePageNumbers) && updatePageNumbers &&
                    !(call.TryGetBool("updateEntire", out updateEntire) &&
                      updateEntire);
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview(
                        "would update toc" + index);
                if (pageStyle) toc.UpdatePageNumbers();
                else toc.Update();
                return OfficeToolExecutionResult.Ok("tocUpdated toc" + index);
            }

            if (call.Preview)
                return OfficeToolExecutionResult.Preview(
                    "would delete toc" + index);
            // The revision check runs on the table's range before it is removed.
            WordRevisionMap.RejectIfDeleted(toc.Range);
            _deleteObject(toc, toc.Range);
            // The index reported is the one the table had before removal, since later tables move
            // down by one.
            return OfficeToolExecutionResult.Ok("tocDeleted wasIndex=" + index);
        }
    }
}
