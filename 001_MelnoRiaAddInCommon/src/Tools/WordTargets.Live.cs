using System;
using System.Collections.Generic;
using System.Text;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordTargets
    {
        /// <summary>
        /// The 1-based indexes of a Word collection whose range the revision map does not cover,
        /// in collection order. As in WordParagraphIndex, an item that faults while being read is
        /// left out rather than aborting the walk.
        /// </summary>
        public static List<int> LiveIndexes(int count, Func<int, object> rangeAt, WordRevisionMap map)
        {
            var live = new List<int>(count);
            for (int i = 1; i <= count; i++)
            {
                try
                {
                    if (!map.Covers(rangeAt(i))) live.Add(i);
                }
                catch { }
            }
            return live;
        }

        /// <summary>The 1-based doc.Tables indexes of tables not under a tracked deletion.</summary>
        public static List<int> LiveTableIndexes(dynamic doc, WordRevisionMap map)
        {
            return LiveIndexes((int)doc.Tables.Count, i => doc.Tables.Item(i).Range, map);
        }

        /// <summary>
        /// 1-based position of doc.Tables(omIndex) among the live tables, the number
        /// word_table action=list shows; 0 when that table is itself a tracked deletion.
        /// </summary>
        public static int LiveTableOrdinal(dynamic doc, int omIndex)
        {
            List<int> live = LiveTableIndexes(doc, WordRevisionMap.Read(doc));
            return live.IndexOf(omIndex) + 1;
        }

        /// <summary>
        /// The document's text as Final view shows it: the live paragraphs' texts, one per line;
        /// paragraphs the revision map covers are left out, and so are its deleted spans inside
        /// the others.
        /// </summary>
        public static string ReadLiveText(dynamic doc, WordRevisionMap map)
        {
            var texts = new List<string>();
            foreach (int i in LiveIndexes((int)doc.Paragraphs.Count, p => doc.Paragraphs.Item(p).Range, map))
            {
                dynamic range = doc.Paragraphs.Item(i).Range;
                int end = Convert.ToInt32(range.End);
                var text = new StringBuilder();
                // Reads the paragraph in runs that are all live or all deleted, and keeps the live ones.
                for (int from = Convert.ToInt32(range.Start), to; from < end; from = to)
                {
                    bool deleted = map.Covers(from, from + 1);
                    for (to = from + 1; to < end && map.Covers(to, to + 1) == deleted; to++) { }
                    if (!deleted) text.Append(Convert.ToString(doc.Range(from, to).Text));
                }
                texts.Add(text.ToString().TrimEnd('\r', '\n', '\a'));
            }
            return string.Join("\n", texts);
        }
    }
}
