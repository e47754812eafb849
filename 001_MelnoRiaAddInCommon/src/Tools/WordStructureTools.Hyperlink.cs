/*
 * Handles the Word hyperlink tool. It reads the document's revision map once and keeps only the
 * links whose ranges the map does not cover; list, get, update and delete all work on that live
 * set. A link is named by its 1-based index in doc.Hyperlinks, not by its place in the live list,
 * so previews and results quote the same number. Create takes nothing from the live set: it adds
 * one link at each range _insertRanges resolves, through _insertEach. Update and delete check the
 * chosen link's range again before they write.
 */
using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        /// <summary>
        /// Hyperlinks, in the pattern of _comment: list/get over the live links (those whose range
        /// is not a tracked deletion), create at the resolved places, update and delete one link
        /// picked by find= against its display text.
        /// </summary>
        private static OfficeToolExecutionResult _hyperlink(OfficeToolCall call, dynamic doc, dynamic selection)
        {
            call.RequireAction("list", "get", "create", "update", "delete");
            call.ValidateProperties("text", "address", "subAddress", "position");

            // The map and the live list are built before the action branches, so they are read for
            // create too.
            WordRevisionMap map = WordRevisionMap.Read(doc);
            int count = Convert.ToInt32(doc.Hyperlinks.Count);
            List<int> liveIndexes = WordTargets.LiveIndexes(count, i => doc.Hyperlinks.Item(i).Range, map);
            Func<int, string> textFn = i => (string)WordTargets.ReadText(doc.Hyperlinks.Item(i).Range);

            if (call.Action == "list" || call.Action == "get")
            {
                // Every link left out of the live list counts here: with 5 links, 2 of them in a
                // tracked deletion, the output reads hyperlinks=3 and revisionDeletedHyperlinks=2.
                int deletedLinks = count - liveIndexes.Count;
                var lines = new List<string> { "hyperlinks=" + liveIndexes.Count };
                if (deletedLinks > 0)
                {
                    lines.Add("revisionDeletedHyperlinks=" + deletedLinks + " "
                        + "(Track Changes deletion — hidden in Final view, not live.)");
                }
                if (call.Action == "get")
                {
                    // The returned value is a doc.Hyperlinks index, so it goes straight to textFn
                    // and _linkState.
                    int index = _resolveLiveOm(call, liveIndexes, textFn, "hyperlink");
                    lines.Add(WordTargets.FindLine(textFn(index), _linkState(doc, index)));
                    return OfficeToolExecutionResult.Ok(string.Join("\n", lines));
                }
                // Stops after MaxResults lines, while the hyperlinks= line above still gives the
                // full live total.
                for (int i = 0; i < liveIndexes.Count && i < call.MaxResults; i++)
                {
                    lines.Add(WordTargets.FindLine(textFn(liveIndexes[i]), _linkState(doc, liveIndexes[i])));
                }
                return OfficeToolExecutionResult.Ok(string.Join("\n", lines));
            }

            string address = call.GetString("address");
            string subAddress = call.GetString("subAddress");
            string text = call.GetString("text");
            if (call.Action == "create")
            {
                // subAddress alone links to a place in this document (a bookmark name).
                if (string.IsNullOrWhiteSpace(address) && string.IsNullOrWhiteSpace(subAddress))
                    throw new OfficeToolArgumentException("address (or subAddress for a bookmark in this document) is required for " + call.ToolName + " action=create.");
                // The delegate runs once for each resolved range and passes Type.Missing for the
                // screen tip; without text it also passes Type.Missing as the display text.
                List<object> ranges = _insertRanges(doc, selection, call);
                return _insertEach(call, ranges, "hyperlinkCreated",
                    "hyperlink -> " + (address ?? "") + "#" + (subAddress ?? ""), call.Preview,
                    delegate(object range)
                    {
                        // Without text Word shows the address itself.
                        doc.Hyperlinks.Add((dynamic)range, address ?? "", subAddress ?? "", Type.Missing,
                            string.IsNullOrEmpty(text) ? Type.Missing : (object)text);
                    });
            }

            int liveIndex = _resolveLiveOm(call, liveIndexes, textFn, "hyperlink");
            dynamic link = doc.Hyperlinks.Item(liveIndex);
            // The chosen link's own range is checked again, so a link under a tracked deletion is
            // refused before any write.
            WordRevisionMap.RejectIfDeleted(link.Range);
            if (call.Action == "delete")
            {
                if (call.Preview) return OfficeToolExecutionResult.Preview("would delete hyperlink #" + liveIndex + " " + _linkState(doc, liveIndex));
                // Deleting a hyperlink removes the link and keeps its display text.
                _deleteObject(link, link.Range);
                return OfficeToolExecutionResult.Ok("hyperlinkDeleted #" + liveIndex);
            }
            // Only null counts as absent, so an empty string is still written, unlike create,
            // which rejects whitespace.
            if (address == null && subAddress == null && text == null)
                throw new OfficeToolArgumentException("action=update needs text, address or subAddress.");
            // Read before the setters run, so the result shows the old state => the new state.
            string before = _linkState(doc, liveIndex);
            if (call.Preview) return OfficeToolExecutionResult.Preview("would update hyperlink #" + liveIndex + " " + before);
            // Each property is set only when it is given, so an update with only text keeps the
            // link's address.
            if (address != null) link.Address = address;
            if (subAddress != null) link.SubAddress = subAddress;
            if (text != null) link.TextToDisplay = text;
            return OfficeToolExecutionResult.Ok("hyperlinkUpdated #" + liveIndex + " " + before + " => " + _linkState(doc, liveIndex));
        }
    }
}
