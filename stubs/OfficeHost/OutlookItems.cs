/*
 * Items is a view over the folder's Contents list that Count, Item and GetFirst rebuild on each
 * call: recurring appointments are expanded when IncludeRecurrences is set, every Restrict filter
 * is applied, then the Sort field orders the result. Restrict turns its filter text into a
 * predicate by recursive descent, with OR above AND above either a bracketed group or one field,
 * operator and literal comparison.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace OfficeHost
{
    /// <summary>A view of a folder's items: Restrict adds a filter, Sort an order, IncludeRecurrences puts a recurring
    /// appointment's occurrences in place of it. The view is worked out from the folder's items on each read.</summary>
    public sealed class OutlookItems
    {
        private readonly OutlookFolder _folder;
        private readonly List<Func<OutlookItem, bool>> _filters;
        private string _sortField;
        private bool _descending;
        private List<OutlookItem> _cursor;
        private int _next;

        internal OutlookItems(OutlookFolder folder, List<Func<OutlookItem, bool>> filters = null)
        {
            _folder = folder;
            _filters = filters ?? new List<Func<OutlookItem, bool>>();
        }

        public bool IncludeRecurrences { get; set; }

        public int Count => _view().Count;

        public object Item(int index) => _view()[index - 1];

        public object GetFirst()
        {
            _cursor = _view();
            _next = 0;
            return GetNext();
        }

        public object GetNext() => _cursor != null && _next < _cursor.Count ? _cursor[_next++] : null;

        /// <summary>The filter forms the add-in builds: DASL ("@SQL=" with quoted property names) or Jet ([Field]).</summary>
        public OutlookItems Restrict(string filter) =>
            new OutlookItems(_folder, new List<Func<OutlookItem, bool>>(_filters) { OutlookFilter.Parse(filter) })
            {
                _sortField = _sortField, _descending = _descending, IncludeRecurrences = IncludeRecurrences,
            };

        public void Sort(string property, bool descending = false)
        {
            _sortField = property.Trim('[', ']', ' ');
            _descending = descending;
        }

        /// <summary>A new unsaved item of the type (0 mail, 1 appointment, 3 task) that Save puts into this folder.</summary>
        public OutlookItem Add(int type) => OutlookItem.New(type, _folder);

        /// <summary>Puts an item into the folder, as mail arriving or an item saved there.</summary>
        public T Add<T>(T item) where T : OutlookItem
        {
            // Outlook's Items.Add takes only an item type or message class, so this overload,
            // which files an existing item, has no counterpart there.
            item.Parent = _folder;
            item.EntryID = item.EntryID.Length > 0 ? item.EntryID : _folder.Session.NewEntryId();
            _folder.Contents.Add(item);
            return item;
        }

        private List<OutlookItem> _view()
        {
            IEnumerable<OutlookItem> items = _folder.Contents;
            if (IncludeRecurrences)
                items = items.SelectMany(i => i is OutlookAppointmentItem a && a.Pattern != null ? a.Pattern.Expand() : new[] { i }.AsEnumerable());
            items = items.Where(i => _filters.All(f => f(i)));
            if (_sortField != null)
                items = _descending
                    ? items.OrderByDescending(i => OutlookFilter.Field(i, _sortField), Comparer<object>.Default)
                    : items.OrderBy(i => OutlookFilter.Field(i, _sortField), Comparer<object>.Default);
            return items.ToList();
        }
    }

    /// <summary>Restrict's filter as plain comparisons of item fields: comparisons joined by AND/OR, in brackets.
    /// DASL names map onto the item fields they stand for; ci_phrasematch matches a phrase at word bounds, ignoring
    /// case. Anything else is refused, as Outlook refuses a filter it cannot read.</summary>
    internal static class OutlookFilter
    {
        private static readonly Dictionary<string, string> DaslFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["urn:schemas:httpmail:read"] = "UnRead",
            ["urn:schemas:httpmail:importance"] = "Importance",
            ["urn:schemas:httpmail:subject"] = "Subject",
            ["urn:schemas:httpmail:fromname"] = "SenderName",
            ["urn:schemas:httpmail:fromemail"] = "SenderEmailAddress",
            ["urn:schemas:httpmail:datereceived"] = "ReceivedTime",
        };

        private static readonly Regex Token = new Regex(
            @"\G\s*(?:(?<p>[()])|'(?<s>(?:[^']|'')*)'|""(?<f>[^""]*)""|\[(?<f>[^\]]*)\]|(?<o>>=|<=|<>|=|<|>)|(?<w>[\w.:-]+))");

        public static Func<OutlookItem, bool> Parse(string filter)
        {
            var text = (filter.StartsWith("@SQL=", StringComparison.OrdinalIgnoreCase) ? filter.Substring(5) : filter).Trim();
            var tokens = new List<Match>();
            for (var m = Token.Match(text); m.Success && m.Length > 0; m = m.NextMatch())
                tokens.Add(m);
            if (tokens.Sum(t => t.Length) != text.Length)
                throw new ArgumentException("Cannot parse filter: " + filter);
            int at = 0;
            var result = _or(tokens, ref at);
            if (at != tokens.Count)
                throw new ArgumentException("Cannot parse filter: " + filter);
            return result;
        }

        /// <summary>The item's field of that name; null when it has none (such items never match).</summary>
        public static object Field(OutlookItem item, string name) => item.GetType().GetProperty(name)?.GetValue(item);

        private static Func<OutlookItem, bool> _or(List<Match> t, ref int at)
        {
            var left = _and(t, ref at);
            while (_word(t, at, "OR"))
            {
                at++;
                var a = left;
                var b = _and(t, ref at);
                left = i => a(i) || b(i);
            }
            return left;
        }

        private static Func<OutlookItem, bool> _and(List<Match> t, ref int at)
        {
            var left = _term(t, ref at);
            while (_word(t, at, "AND"))
            {
                at++;
                var a = left;
                var b = _term(t, ref at);
                left = i => a(i) && b(i);
            }
            return left;
        }

        private static Func<OutlookItem, bool> _term(List<Match> t, ref int at)
        {
            if (at < t.Count && t[at].Groups["p"].Value == "(")
            {
                at++;
                var inner = _or(t, ref at);
                if (at >= t.Count || t[at++].Groups["p"].Value != ")")
                    throw new ArgumentException("missing ) in filter");
                return inner;
            }
            if (at + 3 > t.Count || !t[at].Groups["f"].Success || !(t[at + 2].Groups["s"].Success || t[at + 2].Groups["w"].Success))
                throw new ArgumentException("expected a comparison in filter");
            var field = t[at].Groups["f"].Value;
            var op = t[at + 1].Groups["o"].Success ? t[at + 1].Groups["o"].Value : t[at + 1].Groups["w"].Value.ToLowerInvariant();
            var literal = t[at + 2].Groups["s"].Success ? t[at + 2].Groups["s"].Value.Replace("''", "'") : t[at + 2].Groups["w"].Value;
            at += 3;
            string name = field;
            bool read = false;
            if (field.Contains(":"))
            {
                if (!DaslFields.TryGetValue(field, out name))
                    throw new ArgumentException("unknown property " + field);
                read = name == "UnRead";
            }
            return i =>
            {
                var value = Field(i, name);
                if (read && value is bool unread)
                    value = unread ? 0 : 1;
                return value != null && _compare(value, op, literal);
            };
        }

        private static bool _word(List<Match> t, int at, string word) =>
            at < t.Count && string.Equals(t[at].Groups["w"].Value, word, StringComparison.OrdinalIgnoreCase);

        private static bool _compare(object value, string op, string literal)
        {
            if (op == "ci_phrasematch")
                return Regex.IsMatch(Convert.ToString(value), @"(?<![\p{L}\p{N}])" + Regex.Escape(literal.Trim()) + @"(?![\p{L}\p{N}])", RegexOptions.IgnoreCase);
            if (op == "ci_startswith")
                return Convert.ToString(value).StartsWith(literal, StringComparison.OrdinalIgnoreCase);
            int order;
            // Here the literal is read as a local date whichever filter form it came from, whereas
            // Outlook compares DASL date values in UTC and Jet date values in local time.
            if (value is DateTime date)
                order = date.CompareTo(DateTime.TryParse(literal, CultureInfo.CurrentCulture, DateTimeStyles.None, out var d)
                    ? d : DateTime.Parse(literal, CultureInfo.InvariantCulture));
            else if (value is string s)
                order = string.Compare(s, literal, StringComparison.OrdinalIgnoreCase);
            else
                order = Convert.ToDouble(value).CompareTo(double.Parse(literal, CultureInfo.InvariantCulture));
            switch (op)
            {
                case "=": return order == 0;
                case "<>": return order != 0;
                case "<": return order < 0;
                case "<=": return order <= 0;
                case ">": return order > 0;
                case ">=": return order >= 0;
                default: throw new ArgumentException("unknown operator " + op);
            }
        }
    }
}
