/*
 * Runs the Word bookmark tool: list, get and search share one read-only path that reports
 * bookmarks by name, delete removes a named bookmark, and create and update both place a named
 * bookmark on a single range. Each changing path returns a preview message before touching the
 * document when preview is requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace MelnoRia.AddIn.Common.Tools;

internal static partial class WordStructureTools
{
    // ---------- bookmark ----------

    private static OfficeToolExecutionResult _bookmark(OfficeToolCall call, dynamic doc, dynamic selection)
    {
        call.RequireAction("list", "get", "search", "create", "update", "delete");
        call.ValidateProperties("name", "position");
        if (call.Action is "list" or "get" or "search")
        {
            var nameFilter = call.GetString("name");
            var bookmarkLines = new List<string>
            {
                $"bookmarks={(int)(doc.Bookmarks.Count)}"
            };
            // index counts only the listed bookmarks, so the b1, b2 numbering skips bookmarks
            // hidden by deleted revisions or by the filter, while the header count above still
            // includes them.
            var index = 0;
            foreach (dynamic bm in doc.Bookmarks)
            {
                if (WordRevisionMap.IsDeleted(bm.Range)) continue;
                dynamic r = bm.Range;
                string bookmarkName = (string)(Convert.ToString((object)bm.Name) ?? "");
                if (!string.IsNullOrWhiteSpace(nameFilter) &&
                    bookmarkName.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                index++;
                bookmarkLines.Add($"b{index}: {bookmarkName} = {_shorten(WordTargets.ReadText(r))}");
                // The check comes after the add, so at least one matching bookmark is listed even
                // when MaxResults is zero.
                if (index >= call.MaxResults) break;
            }
            return OfficeToolExecutionResult.Ok(string.Join("\n", bookmarkLines));
        }
        var name = call.RequireString("name");
        if (call.Action == "delete")
        {
            if (!(bool)doc.Bookmarks.Exists(name)) throw new OfficeToolArgumentException($"Bookmark '{name}' not found.");
            if (call.Preview) return OfficeToolExecutionResult.Preview($"would delete bookmark {name}");
            doc.Bookmarks.Item(name).Delete();
            return OfficeToolExecutionResult.Ok($"bookmarkDeleted name={name}");
        }
        dynamic range = WordStructureTools._singleInsertRange(doc, selection, call, $"bookmark name '{name}' can only mark one place");
        if (call.Preview) return OfficeToolExecutionResult.Preview($"would set bookmark {name}");
        // Removing an existing bookmark of the same name first makes create and update both
        // replace it rather than fail.
        if ((bool)doc.Bookmarks.Exists(name)) doc.Bookmarks.Item(name).Delete();
        doc.Bookmarks.Add(name, range);
        return OfficeToolExecutionResult.Ok($"bookmarkSet name={name}");
    }
}
