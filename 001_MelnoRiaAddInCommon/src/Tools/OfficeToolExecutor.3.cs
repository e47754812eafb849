/*
 * Sends Word tool calls to a handler chosen by resource name, blocks text that looks like a
 * Markdown pipe table, and resolves the ranges a content call acts on. _dispatchWord hands each
 * call, with the document and selection, to a per-resource method or to WordStructureTools, and
 * returns a failed result for any unrecognised resource. The two range helpers differ only in the
 * target kinds they pass to WordTargets.Resolve.
 */
namespace MelnoRia.AddIn.Common.Tools {
    public static partial class OfficeToolExecutor {
        /// <summary>
        /// The switch matches the resource name exactly and case-sensitively, so a null or
        /// differently cased name falls through to the failure result.
        /// </summary>
        private static OfficeToolExecutionResult _dispatchWord(OfficeToolCall call, dynamic doc, dynamic selection) {
            switch (call.Resource) {
                case "document":
                    return _wordDocument(call, doc);
                case "render":
                    return _wordRender(call, doc);
                case "content":
                    return _wordContent(call, doc, selection);
                case "format":
                    return _wordFormat(call, doc, selection);
                case "style":
                    return _wordStyle(call, doc, selection);
                case "contentcontrol":
                    return _wordContentControl(call, doc, selection);
                // These sixteen resources share one handler, which receives the call unchanged and
                // must branch on the resource itself.
                case "comment":
                case "revision":
                case "footnote":
                case "bookmark":
                case "crossreference":
                case "field":
                case "toc":
                case "section":
                case "caption":
                case "hyperlink":
                case "list":
                case "headerfooter":
                case "watermark":
                case "table":
                case "image":
                case "shape":
                    return WordStructureTools.Execute(call, doc, selection);
                default:
                    return OfficeToolExecutionResult.Fail("Unknown Word resource: " + call.Resource);
            }
        }

        private static void _rejectMarkdownTableText(string text) {
            if (string.IsNullOrWhiteSpace(text)) {
                return;
            }
            // Converting CRLF before lone CR makes each line break count once, so a CRLF does not
            // produce an extra empty line.
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            int pipeLines = 0;
            bool hasSeparator = false;
            foreach (string line in lines) {
                string trimmed = line.Trim();
                if (trimmed.Length == 0) {
                    continue;
                }
                if (trimmed.Contains("|")) {
                    pipeLines++;
                }
                // A divider row counts as a separator: "|---|:--:|" and "--- | ---" both match,
                // while any letter or digit in the line prevents a match.
                if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, @"^\|?[\s:-]+\|[\s|:-]+$")) {
                    hasSeparator = true;
                }
            }
            // Two lines "a | b" and "c | d" throw; a single "a | b" passes unless a separator row
            // is also present.
            if (pipeLines >= 2 || (pipeLines >= 1 && hasSeparator)) {
                throw OfficeToolArgumentException.ForRule("TABLE_TOOL_FOR_TABULAR", "Markdown pipe tables are not Word tables. Use word_table action=create with rows (array of row arrays), not word_content with '| ... |' text.");
            }
        }

        /// <summary>
        /// For tool "x" and action "y" this gives "x action=y", which is passed to
        /// WordTargets.Resolve with the target.
        /// </summary>
        private static string _label(OfficeToolCall call) {
            return call.ToolName + " action=" + call.Action;
        }

        private static System.Collections.Generic.List<object> _contentRanges(dynamic doc, dynamic selection, OfficeToolCall call, OfficeToolTarget target) {
            return WordTargets.Resolve(doc, selection, target, _label(call), "p", "selection", "whole");
        }

        /// <summary>
        /// Same as _contentRanges except that "t" is also passed as an allowed target kind.
        /// </summary>
        private static System.Collections.Generic.List<object> _rangeOrCellRanges(dynamic doc, dynamic selection, OfficeToolCall call, OfficeToolTarget target) {
            return WordTargets.Resolve(doc, selection, target, _label(call), "p", "t", "selection", "whole");
        }
    }
}
