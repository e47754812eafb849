/*
 * Records and compares the font and paragraph properties named in JSON property bags.
 * _describeRangeFormat adds "font.*" and "paragraph.*" entries to a range's base description.
 * _intendedBagChanges checks a bag against such a map and lists only the values that would change.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {

        private static Dictionary<string, string> _describeRangeFormat(dynamic range,
            IReadOnlyList<KeyValuePair<string, JsonElement>> fontBag,
            IReadOnlyList<KeyValuePair<string, JsonElement>> paragraphBag)
        {
            // Start from the base description, then add or overwrite the bag entries.
            Dictionary<string, string> map = _describeRangeFormat(range);
            _readBagInto(map, range.Font, fontBag, "font");
            _readBagInto(map, range.ParagraphFormat, paragraphBag, "paragraph");
            return map;
        }

        private static void _readBagInto(Dictionary<string, string> map, dynamic target,
            IReadOnlyList<KeyValuePair<string, JsonElement>> bag, string label)
        {
            foreach (KeyValuePair<string, JsonElement> kv in bag)
            {
                // The key uses the resolved name. _intendedBagChanges camel-cases the raw key
                // instead, so entries line up only when both give the same text.
                string name = ComMembers.ResolveName(target, kv.Key, label);
                object value;
                // An unreadable property and a null scalar are both stored as "", so the two
                // cannot be told apart later.
                map[label + "." + ComMembers.Camel(name)] = ComMembers.TryRead(target, name, out value) ? (ComMembers.Scalar(value) ?? "") : "";
            }
        }

        private static List<(string Path, string From, string To)> _intendedBagChanges(
            Dictionary<string, string> before, IReadOnlyList<KeyValuePair<string, JsonElement>> bag, string label)
        {
            List<(string Path, string From, string To)> out_ = new List<(string Path, string From, string To)>();
            foreach (KeyValuePair<string, JsonElement> kv in bag)
            {
                string key = label + "." + ComMembers.Camel(kv.Key);
                string from;
                // A missing key leaves from null, which is reported as "".
                before.TryGetValue(key, out from);
                string to = ComMembers.Render(ComMembers.Coerce(kv.Value, label, kv.Key));
                if (!_samePropertyValue(from, to)) out_.Add((key, from ?? "", to));
            }
            return out_;
        }
    }
}
