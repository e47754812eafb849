/*
 * Routes a Word structure tool call to a handler chosen by its resource name. It passes along the
 * call, the dynamic document object and, for every resource except watermark, the current
 * selection, and returns that handler's result unchanged.
 */
namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordStructureTools
    {
        private const int PreviewChars = 160;
        private const string WatermarkNamePrefix = "GarvarioWatermark";
        private const float WdShapeCenter = -999995f;

        public static OfficeToolExecutionResult Execute(OfficeToolCall call, dynamic doc, dynamic selection)
        {
            // The string switch is exact and case-sensitive, so "Table" or " table" falls to the
            // default branch. A null resource also lands there, and its message then ends right
            // after the colon.
            switch (call.Resource)
            {
                case "table": return _table(call, doc, selection);
                case "caption": return _caption(call, doc, selection);
                case "toc": return _toc(call, doc, selection);
                case "crossreference": return _crossReference(call, doc, selection);
                case "field": return _field(call, doc, selection);
                case "footnote": return _footnote(call, doc, selection);
                case "list": return _list(call, doc, selection);
                case "headerfooter": return _headerFooter(call, doc, selection);
                case "section": return _section(call, doc, selection);
                case "bookmark": return _bookmark(call, doc, selection);
                case "image": return _image(call, doc, selection);
                case "shape": return _shape(call, doc, selection);
                // Watermark is the only handler called without the selection.
                case "watermark": return _watermark(call, doc);
                case "hyperlink": return _hyperlink(call, doc, selection);
                case "comment": return _comment(call, doc, selection);
                case "revision": return _revision(call, doc, selection);
                default:
                    return OfficeToolExecutionResult.Fail("Unknown Word structure resource: " + call.Resource);
            }
        }
    }
}
