/*
 * Turns the JSON arguments of a Word/PowerPoint tool call into typed objects that tool handlers
 * query. OfficeToolCall.Parse splits the tool name into host and resource and reads the action. It
 * collects tool-specific fields from a nested "properties" object and from every top-level key it
 * does not consume itself, and builds an OfficeToolTarget from the target object, bare
 * find/in/scope fields or ref. OfficeToolTarget accepts only a quoted anchor with its refinements,
 * ref=selection/whole, or a table ordinal built in code; other address shapes raise
 * OfficeToolArgumentException, often prefixed with a rule code. A call with items= is later
 * expanded by writing each item over the shared arguments and running Parse again, while JsonArgs
 * supplies lenient readers that accept strings for numbers and booleans.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// A Word/PowerPoint tool's location argument — in one of the three shapes
    /// A.1 settled. There is no class tag, no list index and no content
    /// fingerprint you can pass: an address a tool answered with is not an
    /// argument a tool accepts (A.4.6).
    /// </summary>
    public sealed class OfficeToolTarget
    {
        /// <summary>
        /// Kind is compared with == against these constants. ParseRef stores the lowercased ref
        /// text itself as Kind, so selection and whole must stay lowercase here.
        /// </summary>
        public const string KindSelection = "selection";
        public const string KindWhole      = "whole";
        public const string KindParagraph  = "p";
        public const string KindTable      = "t";

        /// <summary>
        /// ref=find: a quoted anchor from the document itself (A.4, D-16/D-17).
        /// One arrow for Word and PowerPoint, for reading tools and for
        /// editing tools — the host resolves it at call time and a reading
        /// tool prints the same arrow back at the head of its proof.
        /// </summary>
        public const string KindFind       = "find";

        /// <summary>
        /// ParseExpect normalises any input to exactly one of these two strings, which is why the
        /// ordinal comparisons elsewhere are enough.
        /// </summary>
        public const string ExpectOne = "one";
        public const string ExpectAll = "all";

        /// <summary>
        /// Only the static factories below call this constructor, so every instance has already
        /// passed their checks. The ref and table forms rely on the defaults Auto and one because
        /// they carry no anchor.
        /// </summary>
        private OfficeToolTarget(string raw, string kind, int index, string tag, int row, int column,
            OfficeToolTarget spanEnd, string find, string findEnd, string inBound, string scope, int occurrence,
            WordAnchors.MatchMode match = WordAnchors.MatchMode.Auto, string expect = ExpectOne)
        {
            // Raw is what Describe prints: the lowercased ref text, a table form such as
            // "t2:r3c1", or the joined anchor fields.
            Raw = raw;
            Kind = kind;
            Index = index;
            Tag = tag;
            Row = row;
            Column = column;
            SpanEnd = spanEnd;
            Find = find;
            FindEnd = findEnd;
            In = inBound;
            Scope = scope;
            Occurrence = occurrence;
            Match = match;
            Expect = expect;
        }

        public string Raw { get; }
        /// <summary>
        /// Kind is the empty string only for Empty, and IsPresent depends on that.
        /// </summary>
        public string Kind { get; }
        /// <summary>For kind=p: the 1-based paragraph ordinal. For kind=t: the 1-based table ordinal.</summary>
        public int Index { get; }
        /// <summary>Not an address; the parsers here always leave it empty.</summary>
        public string Tag { get; }
        /// <summary>
        /// Row and Column are set only by FromTableIndex. Row 0 means the whole table, and IsCell
        /// needs both values above zero.
        /// </summary>
        public int Row { get; }
        public int Column { get; }
        public OfficeToolTarget SpanEnd { get; }

        /// <summary>
        /// ref=find's quoted anchor.
        /// </summary>
        public string Find { get; }
        /// <summary>
        /// find+findEnd's end quote: the end of a stretch that reads as one
        /// continuous range.
        /// </summary>
        public string FindEnd { get; }
        /// <summary>find refinement: locus text that must ALSO appear in the
        /// paragraph `find` resolves to — AND (D-16 anchor slot).</summary>
        public string In { get; }
        /// <summary>find+findEnd: a locus text that must also appear somewhere
        /// in BOTH endpoint paragraphs — the cell / slide-plate / body
        /// partition boundary (A.7.1.M/N/S).</summary>
        public string Scope { get; }
        /// <summary>find with repeats: the output ordinal of the single wanted
        /// hit (D-16: out of range = structured error).</summary>
        public int Occurrence { get; }
        /// <summary>
        /// Auto unless the caller passed match=; only a non-Auto value shows up in Raw.
        /// </summary>
        public WordAnchors.MatchMode Match { get; }
        /// <summary>Applies (all) or refuses (one). Check ExpectsAll — the
        /// parse has already rejected the contradictions.</summary>
        public string Expect { get; }
        /// <summary>
        /// Ordinal comparison is enough because Expect always comes from ParseExpect or a default
        /// constant.
        /// </summary>
        public bool ExpectsAll => string.Equals(Expect, ExpectAll, StringComparison.Ordinal);

        /// <summary>
        /// False only for Empty, which many parse paths return to mean "no address given".
        /// </summary>
        public bool IsPresent => Kind.Length > 0;
        /// <summary>
        /// Derived from Kind alone, so only ref=whole turns this on.
        /// </summary>
        public bool ClearDirectSkipsTables => Kind == KindWhole;
        public bool IsCell => Row > 0 && Column > 0;
        /// <summary>
        /// For an anchor, a non-empty findEnd makes the target a span. FromAnchor refuses findEnd
        /// together with expect=all, so a span never ExpectsAll.
        /// </summary>
        public bool IsSpan
            => SpanEnd != null || (Kind == KindFind && FindEnd.Length > 0);
        public bool IsAnchor => Kind == KindFind;

        /// <summary>find=…, optionally plus in=/scope=/occurrence=/findEnd= — a
        /// quoted anchor from any earlier output, the same anchor in both
        /// subjects (D-16 anchor slot, A.4.3). The composite refinements
        /// arrive here already validated as present together or not at all;
        /// this only assembles them, and one that names what it resolves to as
        /// its own description prefix.</summary>
        public static OfficeToolTarget FromAnchor(string find, string findEnd, string inBound, string scope, int occurrence,
            WordAnchors.MatchMode match = WordAnchors.MatchMode.Auto, string expect = ExpectOne)
        {
            // Null becomes "" and the text is trimmed so the Length checks below work;
            // whitespace-only text counts as absent.
            find = (find ?? "").Trim();
            findEnd = (findEnd ?? "").Trim();
            inBound = (inBound ?? "").Trim();
            scope = (scope ?? "").Trim();
            // The checks below do not run when find, in and scope are all blank. findEnd or
            // occurrence alone therefore yields Empty; for example occurrence=-1 with nothing else
            // gives Empty, not an error.
            if (find.Length == 0 && inBound.Length == 0 && scope.Length == 0) return Empty;
            // Zero means "not set". Callers truncate JSON numbers with an int cast, so occurrence
            // 0.9 arrives as 0 and is treated as unset.
            if (occurrence < 0)
                throw new OfficeToolArgumentException("occurrence must be >= 1 when set.");
            // The two guards compare against the lowercase constant; callers in this document pass
            // ParseExpect output, which is already lowercased.
            if (string.Equals(expect, ExpectAll, StringComparison.Ordinal) && occurrence > 0)
                throw new OfficeToolArgumentException("expect=all and occurrence= contradict each other: expect=all means every match, occurrence= means one particular match. Pass one of them.");
            if (string.Equals(expect, ExpectAll, StringComparison.Ordinal) && findEnd.Length > 0)
                throw new OfficeToolArgumentException("expect=all cannot be combined with findEnd: a span has one start and one end.");
            // Raw is the joined description. For example, find="Total" in="Q3" occurrence=2 gives
            // Raw "find=Total in=Q3 occurrence=2", and Index stays 0.
            return new OfficeToolTarget(_describeAnchor(find, findEnd, inBound, scope, occurrence, match, expect), KindFind, 0, "", 0, 0,
                null, find, findEnd, inBound, scope, occurrence, match, expect);
        }

        /// <summary>find-all's apply-versus-refuse judgement (A.8.3). Unknown
        /// values are a structured error, not a silent third mode.</summary>
        public static string ParseExpect(string raw)
        {
            // Case and surrounding space are ignored, so " ALL " gives "all" and null or blank
            // gives "one". Any other word, such as "any", throws, quoting the caller's original
            // text.
            var v = (raw ?? "").Trim().ToLowerInvariant();
            if (v.Length == 0 || string.Equals(v, ExpectOne, StringComparison.Ordinal)) return ExpectOne;
            if (string.Equals(v, ExpectAll, StringComparison.Ordinal)) return ExpectAll;
            throw new OfficeToolArgumentException("expect '" + raw + "' is not known. Use expect=one (default) or expect=all.");
        }

        /// <summary>
        /// Builds a table address directly from numbers. ParseRef rejects the same "t2" text when
        /// it arrives as ref=, so this is the only way to get Kind t.
        /// </summary>
        public static OfficeToolTarget FromTableIndex(int index, int row = 0, int column = 0)
        {
            // Only the table ordinal is checked; row and column are taken as given.
            if (index < 1) throw new OfficeToolArgumentException("table index must be 1-based.");
            // A positive row selects the cell form, and column is printed even when it is 0. For
            // example, (2, 3, 0) gives "t2:r3c0", and IsCell is false because column is 0.
            var raw = row > 0 ? $"t{index}:r{row}c{column}" : $"t{index}";
            return new OfficeToolTarget(raw, KindTable, index, "", row, column, null, "", "", "", "", 0);
        }

        /// <summary>
        /// The `target` object form: `{ref}` or `{find|in|scope|occurrence}`.
        /// index/matchAll fail by name, pointing at the output to re-read (A.1.5);
        /// the ref= spelling accepts the same rule at ParseRef, and every rule
        /// the ref= spelling used fails here identically (A.4.6).
        /// </summary>
        public static OfficeToolTarget Parse(JsonElement element)
        {
            // A target that is a string, null or array counts as no target rather than an error.
            if (element.ValueKind != JsonValueKind.Object) return Empty;
            // The key's presence alone, with any value including null, triggers the rejection.
            if (element.TryGetProperty("index", out _) || element.TryGetProperty("matchAll", out _))
                throw OfficeToolArgumentException.ForRule("REF_FROM_READ",
                    "target.index / matchAll are gone. Address paragraphs/tables with find / in / scope (plus occurrence), or ref=selection|whole.");

            var find = (JsonArgs.GetString(element, KindFind) ?? "").Trim();
            var findEnd = (JsonArgs.GetString(element, "findEnd") ?? "").Trim();
            var inBound = (JsonArgs.GetString(element, "in") ?? "").Trim();
            var scope = (JsonArgs.GetString(element, "scope") ?? "").Trim();
            var occurrence = 0;
            // Occurrence is read leniently from a number or numeric string and truncated toward
            // zero: "2" gives 2 and 2.9 gives 2.
            if (JsonArgs.TryGetDouble(element, "occurrence", out var occ)) occurrence = (int)occ;
            var match = WordAnchors.ParseMatchMode(JsonArgs.GetString(element, "match"));
            // ParseExpect runs before the anchor check, so an unknown expect throws even when the
            // object only carries ref.
            var expect = ParseExpect(JsonArgs.GetString(element, "expect"));

            // Anchor fields win over ref inside the same object; ref is consulted only when
            // FromAnchor returned Empty.
            var parsed = FromAnchor(find, findEnd, inBound, scope, occurrence, match, expect);
            if (parsed.IsPresent) return parsed;

            var raw = (JsonArgs.GetString(element, "ref") ?? "").Trim();
            // A ref inside the target object goes through the same ParseRef rules as an envelope
            // ref.
            if (raw.Length != 0) return ParseRef(raw);
            return Empty;
        }

        public static OfficeToolTarget ParseRef(string raw)
        {
            // Lowercasing means "Selection" and "WHOLE" are accepted. Callers here pass non-null
            // text.
            var value = raw.Trim().ToLowerInvariant();
            // This prefix check runs first so that "find=foo" gets the message pointing to its own
            // argument, not the generic one.
            if (value.StartsWith("find=", StringComparison.Ordinal) ||
                value.StartsWith("in=", StringComparison.Ordinal) || value.StartsWith("scope=", StringComparison.Ordinal))
                throw OfficeToolArgumentException.ForRule("REF_FROM_READ",
                    "ref '" + raw + "' is a find=/in=/scope= address stuffed into ref=. Pass find= (or in=/scope=) as its own argument. ref= is only selection or whole.");
            // The lowercased value serves as both Raw and Kind, so Describe prints "selection"
            // even if the caller wrote "Selection".
            if (value == KindSelection || value == KindWhole)
                return new OfficeToolTarget(value, value, 0, "", 0, 0, null, "", "", "", "", 0);
            // ItemPattern matches letters, digits, '@' and four lowercase hex digits at the start,
            // for example "p12@ab3f".
            if (ItemPattern.IsMatch(value))
                throw OfficeToolArgumentException.ForRule("REF_FROM_READ",
                    "ref '" + raw + "' uses a hash-tag address — those are removed. Use find=/index=/name= instead, or ref=selection|whole.");
            // This catches the remaining letter-plus-digit forms such as "p3" or "t2", and any '@'
            // text that failed the stricter pattern, such as "p3@zz".
            if (value.Contains("@") || System.Text.RegularExpressions.Regex.IsMatch(value, "^[a-z]+[0-9]+"))
                throw OfficeToolArgumentException.ForRule("REF_FROM_READ",
                    "ref '" + raw + "' is not a valid address. Use find=/index=/name= instead, or ref=selection|whole.");
            // "p1-p4" never reaches this check because the letter-digit test above catches it. The
            // span hint is only given for text such as "1-4" or "first-last", where the dash is
            // not the first character.
            if (value.IndexOf('-') > 0)
                throw OfficeToolArgumentException.ForRule("REF_FROM_READ",
                    "ref '" + raw + "' is not a valid address. For a paragraph span use find + findEnd quotes.");
            // ParseRef returns only for selection or whole; everything else ends in an exception.
            throw OfficeToolArgumentException.ForRule("REF_FROM_READ",
                "ref '" + raw + "' is not a valid address. Use find=/index=/name= instead, or ref=selection|whole.");
        }

        public string Describe()
        {
            // Empty prints "unspecified" so messages never show a blank address.
            if (!IsPresent) return "unspecified";
            return Raw;
        }

        private static string _describeAnchor(string find, string findEnd, string inBound, string scope, int occurrence,
            WordAnchors.MatchMode match = WordAnchors.MatchMode.Auto, string expect = ExpectOne)
        {
            // Every field a caller passed, joined in tool-call order (A.4.4,
            // A.6): the name the error message and the proof header print is
            // the same arrow the call itself carried.
            var parts = new System.Collections.Generic.List<string>();
            // Values are printed unquoted, and blank or default fields are left out.
            if (find.Length > 0) parts.Add("find=" + find);
            if (findEnd.Length > 0) parts.Add("findEnd=" + findEnd);
            if (inBound.Length > 0) parts.Add("in=" + inBound);
            if (scope.Length > 0) parts.Add("scope=" + scope);
            if (occurrence > 0) parts.Add("occurrence=" + occurrence);
            // The enum name is lowercased and appears only when it is not Auto.
            if (match != WordAnchors.MatchMode.Auto) parts.Add("match=" + match.ToString().ToLowerInvariant());
            if (expect != ExpectOne) parts.Add("expect=" + expect);
            return string.Join(" ", parts);
        }

        /// <summary>
        /// The pattern is applied only to text ParseRef has already lowercased, so only lowercase
        /// hex letters need to match.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ItemPattern = new System.Text.RegularExpressions.Regex("^[a-z]+[0-9]+@[0-9a-f]{4}", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// This is a shared instance, and its empty Kind is what makes IsPresent false.
        /// </summary>
        public static OfficeToolTarget Empty { get; } = new OfficeToolTarget("", "", 0, "", 0, 0, null, "", "", "", "", 0);
    }

    public sealed class OfficeToolArgumentException : Exception
    {
        public OfficeToolArgumentException(string message) : base(message) { }

        /// <summary>
        /// ForRule puts the code in front of the message, for example "REF_FROM_READ: ref 'p3' is
        /// not a valid address…", so the rule can be recognised from the message text.
        /// </summary>
        public static OfficeToolArgumentException ForRule(string ruleCode, string message)
            => new OfficeToolArgumentException(ruleCode + ": " + message);
    }

    /// <summary>
    /// The arguments a Word/PowerPoint tool call carries, flat or envelope —
    /// one query API over both addressing shapes, and the tool names the shape
    /// for the reader (A.1.6, A.6).
    /// </summary>
    public sealed class OfficeToolCall
    {
        /// <summary>
        /// Keys are compared case-insensitively. AsForcedPreview hands the same dictionary instance
        /// to its copy, and nothing here changes it after Parse.
        /// </summary>
        private readonly Dictionary<string, JsonElement> _properties;

        private OfficeToolCall(string toolName, string host, string resource, string action, OfficeToolTarget target,
            Dictionary<string, JsonElement> properties, bool preview, int maxResults,
            string documentName = null, List<JsonElement> operationItems = null)
        {
            ToolName = toolName;
            Host = host;
            Resource = resource;
            Action = action;
            Target = target;
            _properties = properties;
            Preview = preview;
            MaxResults = maxResults;
            DocumentName = documentName;
            // OperationItems is never null, so callers can check Count directly.
            OperationItems = operationItems ?? new List<JsonElement>();
        }

        public string ToolName { get; }
        public string Host { get; }
        public string Resource { get; }
        public string Action { get; }
        public OfficeToolTarget Target { get; }
        public string DocumentName { get; }
        public bool Preview { get; }
        public int MaxResults { get; }

        /// <summary>
        /// Per-item operations (A.8.3): sibling objects that each carry their
        /// own find= address but share the rest of this call. When non-empty
        /// the dispatcher expands the call into one per item and concatenates
        /// the per-item results — one model call, N operations.
        /// </summary>
        public IReadOnlyList<JsonElement> OperationItems { get; }

        public bool IsReadAction
        {
            get
            {
                var action = Action;
                // Parse has already lowercased Action, so these exact comparisons cover any casing
                // the caller sent.
                return action == "list" || action == "get" || action == "search" || action == "export";
            }
        }

        public OfficeToolCall AsForcedPreview()
        {
            // When the call is already a preview, it is returned unchanged. Otherwise the copy
            // shares Target and properties and gets its own items list.
            if (Preview) return this;
            return new OfficeToolCall(ToolName, Host, Resource, Action, Target, _properties, true, MaxResults, DocumentName, new List<JsonElement>(OperationItems));
        }

        public bool TryGetProperty(string key, out JsonElement element) => _properties.TryGetValue(key, out element);

        public static OfficeToolCall Parse(string toolName, JsonElement args, bool ignorePreview)
        {
            if (string.IsNullOrWhiteSpace(toolName)) throw new OfficeToolArgumentException("toolName is required");
            // The tool name needs exactly one underscore. "word_paragraph" gives host word and
            // resource paragraph, while "word_table_cell" splits into three parts and is rejected.
            var separator = toolName.Split('_');
            if (separator.Length != 2 || separator[0].Length == 0 || separator[1].Length == 0)
                throw new OfficeToolArgumentException("Tool name must be '<host>_<resource>': " + toolName);

            // JsonArgs.GetString returns null when args is not an object, so such args always fail
            // on the required action here.
            var action = (JsonArgs.GetString(args, "action") ?? "").Trim().ToLowerInvariant();
            if (action.Length == 0) throw new OfficeToolArgumentException("action is required for " + toolName);

            // This is true whenever args is a JSON object. It guards every TryGetProperty below,
            // since JsonElement throws when that method is called on other kinds.
            var createIfMissing = args.ValueKind == JsonValueKind.Object;
            var properties = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
            // Nested properties are copied first. Top-level non-envelope keys are added later and
            // overwrite same-named entries, case-insensitively.
            if (createIfMissing && args.TryGetProperty("properties", out var nested) && nested.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in nested.EnumerateObject()) properties[property.Name] = property.Value;
            }

            // When an options object exists, preview and maxResults are read only from it and
            // top-level copies are ignored; otherwise they come from args itself.
            var options = createIfMissing && args.TryGetProperty("options", out var optionsElement) && optionsElement.ValueKind == JsonValueKind.Object
                ? optionsElement : args;

            var target = OfficeToolTarget.Empty;
            if (createIfMissing && args.TryGetProperty("target", out var targetElement))
                target = OfficeToolTarget.Parse(targetElement);
            if (createIfMissing)
            {
                // The address a model prints back (A.4.4) is its argument: a
                // bare find/in/scope on the envelope is the same query
                // one wrapper deeper — nothing is forgiven and nothing invented.
                var find = (JsonArgs.GetString(args, "find") ?? "").Trim();
                var findEnd = (JsonArgs.GetString(args, "findEnd") ?? "").Trim();
                var inBound = (JsonArgs.GetString(args, "in") ?? "").Trim();
                var scope = (JsonArgs.GetString(args, "scope") ?? "").Trim();
                var occurrence = 0;
                if (JsonArgs.TryGetDouble(args, "occurrence", out var occ)) occurrence = (int)occ;
                var envelopeTarget = OfficeToolTarget.FromAnchor(find, findEnd, inBound, scope, occurrence, WordAnchors.ParseMatchMode(JsonArgs.GetString(args, "match")), OfficeToolTarget.ParseExpect(JsonArgs.GetString(args, "expect")));
                // The priority is: envelope find/in/scope, then envelope ref, then the target
                // object. A non-blank envelope ref replaces even an anchor parsed from target.
                if (envelopeTarget.IsPresent) target = envelopeTarget;
                else
                {
                    var envelopeRef = (JsonArgs.GetString(args, "ref") ?? "").Trim();
                    if (envelopeRef.Length > 0) target = OfficeToolTarget.ParseRef(envelopeRef);
                }
            }
            if (createIfMissing)
            {
                // Every top-level key outside EnvelopeKeys becomes a property, so
                // {"action":"update","text":"x"} yields the property text.
                foreach (var property in args.EnumerateObject())
                {
                    if (!EnvelopeKeys.Contains(property.Name)) properties[property.Name] = property.Value;
                }
            }

            // The result is ignored; preview stays false when the key is missing or unreadable.
            JsonArgs.TryGetBool(options, "preview", out var preview);
            var maxResults = MaxResultsDefault;
            if (JsonArgs.TryGetDouble(options, "maxResults", out var requested))
                maxResults = Math.Max(1, Math.Min(MaxResultsCeiling, (int)requested));
            string documentName = null;
            List<JsonElement> operationItems = null;
            if (createIfMissing)
            {
                var document = (JsonArgs.GetString(args, "document") ?? "").Trim();
                // A blank document name stays null.
                if (document.Length > 0) documentName = document;
                // When present, items must be a non-empty array of objects, capped by the same
                // ceiling as maxResults.
                if (args.TryGetProperty("items", out var operations))
                {
                    if (operations.ValueKind != JsonValueKind.Array)
                        throw new OfficeToolArgumentException("items= must be an array of objects (one address per item).");
                    operationItems = new List<JsonElement>();
                    foreach (var operation in operations.EnumerateArray())
                    {
                        if (operation.ValueKind != JsonValueKind.Object)
                            throw new OfficeToolArgumentException("items= entries must be objects with find= (and the write fields).");
                        // Cloning lets each item outlive the JsonDocument that owns args.
                        operationItems.Add(operation.Clone());
                    }
                    if (operationItems.Count == 0) throw new OfficeToolArgumentException("items= must contain at least one object.");
                    if (operationItems.Count > MaxResultsCeiling) throw new OfficeToolArgumentException("items= accepts at most 50 addresses in one call.");
                }
            }
            // Host and resource are lowercased. A requested preview is dropped whenever
            // ignorePreview is set.
            return new OfficeToolCall(toolName, separator[0].ToLowerInvariant(), separator[1].ToLowerInvariant(), action, target, properties,
                preview && !ignorePreview, maxResults, documentName: documentName, operationItems: operationItems);
        }

        /// <summary>
        /// Expands an items= call into one call per item (A.8.3): the item's own
        /// fields replace the shared arguments of the same name, and the
        /// dispatcher renders each separately and concatenates — so N operations
        /// cost one model call. A call without items= expands to itself.
        /// </summary>
        public List<OfficeToolCall> ExpandOperationItems()
        {
            // A call without items expands to a one-element list holding itself.
            if (OperationItems.Count == 0) return new List<OfficeToolCall> { this };
            // Parse stores envelope find/in/ref in Target, so mixing them with items= is only
            // caught here, at expansion time.
            if (Target.IsPresent)
                throw new OfficeToolArgumentException("items= is the operations set (A.8.3) — do not also pass find=/in=/ref= on the same call. Put each address on an item.");
            var expanded = new List<OfficeToolCall>(OperationItems.Count);
            // Items expand in their array order, and the results keep that order.
            foreach (var operation in OperationItems) expanded.Add(_overlayItem(operation));
            return expanded;
        }

        /// <summary>
        /// Writes a flat JSON object with action, preview, non-default maxResults, document and
        /// every shared property, then the item's own fields, and re-parses it. The item's copies
        /// are written later, and Parse's property dictionary keeps the later value, so the item
        /// overrides shared fields. No target is written because ExpandOperationItems has already
        /// required it to be absent.
        /// </summary>
        private OfficeToolCall _overlayItem(JsonElement item)
        {
            using (var stream = new System.IO.MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream))
                {
                    writer.WriteStartObject();
                    writer.WriteString("action", Action);
                    // Preview is written only when true. The re-parse uses ignorePreview false, so
                    // the item keeps the preview state the parent already resolved.
                    if (Preview) writer.WriteBoolean("preview", true);
                    // Omitting the default lets the re-parse fall back to the same default of 20.
                    if (MaxResults != MaxResultsDefault) writer.WriteNumber("maxResults", MaxResults);
                    if (!string.IsNullOrWhiteSpace(DocumentName)) writer.WriteString("document", DocumentName);
                    // Shared properties go at the top level rather than under "properties"; the
                    // re-parse picks them up again as non-envelope keys.
                    foreach (var kv in _properties)
                    {
                        writer.WritePropertyName(kv.Key);
                        kv.Value.WriteTo(writer);
                    }
                    foreach (var property in item.EnumerateObject())
                    {
                        // Skipping action and items keeps the parent's action and leaves the new
                        // call without items, so expanding it cannot recurse.
                        if (string.Equals(property.Name, "action", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(property.Name, "items", StringComparison.OrdinalIgnoreCase)) continue;
                        writer.WritePropertyName(property.Name);
                        property.Value.WriteTo(writer);
                    }
                    writer.WriteEndObject();
                }
                // The bytes are round-tripped through a string and parsed. The root is cloned
                // because the document is disposed when this block ends.
                using (var document = JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(stream.ToArray())))
                    return Parse(ToolName, document.RootElement.Clone(), ignorePreview: false);
            }
        }

        public void RequireAction(params string[] allowed)
        {
            // The comparison is ordinal and case-sensitive. Action is lowercase, so the allowed
            // names must be lowercase too.
            foreach (var value in allowed)
                if (string.Equals(value, Action, StringComparison.Ordinal)) return;
            throw new OfficeToolArgumentException("action '" + Action + "' is not supported by " + ToolName + ". Allowed: " + string.Join(", ", allowed) + ".");
        }

        public void ValidateProperties(params string[] allowed)
        {
            foreach (var key in _properties.Keys)
            {
                // Keys starting with "_" are never checked against the allowed list.
                if (key.StartsWith("_", StringComparison.Ordinal)) continue;
                var known = false;
                foreach (var name in allowed)
                {
                    if (string.Equals(name, key, StringComparison.OrdinalIgnoreCase)) { known = true; break; }
                }
                if (!known) throw new OfficeToolArgumentException(key + " is not supported by " + ToolName + " action=" + Action + ". Allowed: action, ref|find/in/scope/index, " + string.Join(", ", allowed) + " (plus preview, maxResults).");
            }
        }

        public bool HasProperty(string key) => _properties.ContainsKey(key);

        public bool HasAnyProperty() => _properties.Count > 0;

        public string GetString(string key)
        {
            if (!_properties.TryGetValue(key, out var value)) return null;
            // A missing key gives null, and a non-string value gives its JSON text, so the number
            // 3 comes back as "3".
            return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
        }

        public string RequireString(string key)
        {
            var value = GetString(key);
            // Whitespace-only text counts as missing.
            if (string.IsNullOrWhiteSpace(value)) throw new OfficeToolArgumentException(key + " is required for " + ToolName + " action=" + Action + ".");
            return value;
        }

        public string GetEnum(string key, string defaultValue, params string[] allowed)
        {
            var raw = GetString(key);
            // A blank value returns defaultValue without checking it against allowed.
            if (string.IsNullOrWhiteSpace(raw)) return defaultValue;
            var value = raw.Trim().ToLowerInvariant();
            foreach (var candidate in allowed)
            {
                // The match returns the candidate as spelled in allowed, so callers get a
                // canonical spelling.
                if (string.Equals(candidate, value, StringComparison.OrdinalIgnoreCase)) return candidate;
            }
            throw new OfficeToolArgumentException(key + " '" + raw + "' is unknown. Allowed: " + string.Join(", ", allowed) + ".");
        }

        public bool TryGetBool(string key, out bool value)
        {
            value = false;
            // JSON true/false and strings bool.TryParse accepts both count; value is false when
            // the key is missing or unreadable.
            return _properties.TryGetValue(key, out var element) && JsonArgs.ReadBool(element, out value);
        }

        public bool TryGetDouble(string key, out double value)
        {
            value = 0;
            return _properties.TryGetValue(key, out var element) && JsonArgs.ReadDouble(element, out value);
        }

        public int RequireInt(string key)
        {
            // Truncates toward zero, so 2.7 gives 2 and "-1.5" gives -1. A present but non-numeric
            // value gets the same "required" message as a missing one.
            if (_properties.TryGetValue(key, out var element) && JsonArgs.ReadDouble(element, out var value)) return (int)value;
            throw new OfficeToolArgumentException(key + " is required for " + ToolName + " action=" + Action + ".");
        }

        public int GetInt(string key, int defaultValue)
        {
            // The default is used when the key is missing or not numeric; a value that is present
            // but unreadable is not an error here.
            return _properties.TryGetValue(key, out var element) && JsonArgs.ReadDouble(element, out var value) ? (int)value : defaultValue;
        }

        public List<string> GetStringList(string key)
        {
            // A missing or non-array value gives an empty list, not an error. Non-string items
            // come back as their JSON text.
            if (!_properties.TryGetValue(key, out var element) || element.ValueKind != JsonValueKind.Array) return new List<string>();
            var values = new List<string>();
            foreach (var item in element.EnumerateArray())
            {
                values.Add(item.ValueKind == JsonValueKind.String ? (item.GetString() ?? "") : item.ToString());
            }
            return values;
        }

        public List<int> GetIntList(string key)
        {
            if (!_properties.TryGetValue(key, out var element) || element.ValueKind != JsonValueKind.Array) return new List<int>();
            var values = new List<int>();
            foreach (var item in element.EnumerateArray()) 
            {
                // A single non-numeric entry fails the whole list; numeric entries are truncated
                // like RequireInt.
                if (!JsonArgs.ReadDouble(item, out var value)) throw new OfficeToolArgumentException(key + " items must be integers for " + ToolName + " action=" + Action + ".");
                values.Add((int)value);
            }
            return values;
        }

        public List<List<string>> GetStringMatrix(string key)
        {
            // Rows may have different lengths. A missing value or an empty array gives an empty
            // matrix.
            if (!_properties.TryGetValue(key, out var element) || element.ValueKind != JsonValueKind.Array) return new List<List<string>>();
            var rows = new List<List<string>>();
            foreach (var row in element.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Array) throw new OfficeToolArgumentException(key + " rows must be arrays of cell strings.");
                var cells = new List<string>();
                foreach (var cell in row.EnumerateArray()) cells.Add(cell.ValueKind == JsonValueKind.String ? (cell.GetString() ?? "") : cell.ToString());
                rows.Add(cells);
            }
            return rows;
        }

        public List<JsonElement> GetObjectArray(string key)
        {
            if (!_properties.TryGetValue(key, out var element) || element.ValueKind != JsonValueKind.Array) return new List<JsonElement>();
            var values = new List<JsonElement>();
            foreach (var item in element.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) throw new OfficeToolArgumentException(key + " items must be objects for " + ToolName + " action=" + Action + ".");
                // Cloning keeps each object usable after the call's source document is gone.
                values.Add(item.Clone());
            }
            return values;
        }

        /// <summary>
        /// word_style's style object form as a flat call — `style={"keepNext":true}` is
        /// parsed exactly as `update` + `keepNext=true`.
        /// </summary>
        public static OfficeToolCall FromStyleUpdateObject(JsonElement styleObject)
        {
            // Every field of the style object becomes a top-level key. Non-envelope names land in
            // properties, while envelope names such as find or ref are read as the address. The
            // argument must be a JSON object, because EnumerateObject throws on other kinds.
            using (var stream = new System.IO.MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream))
                {
                    writer.WriteStartObject();
                    writer.WriteString("action", "update");
                    foreach (var property in styleObject.EnumerateObject())
                    {
                        writer.WritePropertyName(property.Name);
                        property.Value.WriteTo(writer);
                    }
                    writer.WriteEndObject();
                }
                using (var document = JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(stream.ToArray())))
                    return Parse("word_style", document.RootElement.Clone(), false);
            }
        }

        /// <summary>
        /// Unlike GetStringMatrix, a missing value, a non-array value or zero rows all throw.
        /// </summary>
        public List<List<string>> RequireStringMatrix(string key)
        {
            if (!_properties.TryGetValue(key, out var element) || element.ValueKind != JsonValueKind.Array)
                throw new OfficeToolArgumentException(key + " must be an array of row arrays for " + ToolName + " action=" + Action + ".");
            var rows = new List<List<string>>();
            foreach (var row in element.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Array) throw new OfficeToolArgumentException(key + " rows must be arrays of cell strings.");
                var cells = new List<string>();
                foreach (var cell in row.EnumerateArray()) cells.Add(cell.ValueKind == JsonValueKind.String ? (cell.GetString() ?? "") : cell.ToString());
                rows.Add(cells);
            }
            if (rows.Count == 0) throw new OfficeToolArgumentException(key + " must contain at least one row.");
            return rows;
        }

        public OfficeToolTarget RequireTarget(string defaultRef = "")
        {
            if (Target.IsPresent) return Target;
            // The default goes through ParseRef, so only "selection" or "whole", in any case,
            // succeed; other text throws REF_FROM_READ.
            if (defaultRef.Length > 0) return OfficeToolTarget.ParseRef(defaultRef);
            throw OfficeToolArgumentException.ForRule("REF_FROM_READ",
                "An address is required for " + ToolName + " action=" + Action + ". Use find=\"…quote from the document…\" (optional in=/scope=/occurrence=/findEnd=), or ref=selection|whole.");
        }

        public OfficeToolTarget RequireWriteTarget()
        {
            // There is no default here, and a missing address fails under its own rule code,
            // PLACE_REQUIRED.
            if (Target.IsPresent) return Target;
            throw OfficeToolArgumentException.ForRule("PLACE_REQUIRED",
                "An address is required for " + ToolName + " action=" + Action + ". Use find=\"…quote from the document…\" (optional in=/occurrence=), or ref=selection when the cursor is the intended locus, or ref=whole.");
        }

        private const int MaxResultsDefault = 20;
        /// <summary>
        /// The ceiling also caps how many items= entries one call may carry.
        /// </summary>
        private const int MaxResultsCeiling = 50;
        /// <summary>
        /// Parse consumes these keys itself and keeps them out of properties, so ValidateProperties
        /// never sees them. Matching is case-insensitive, so "Find" is also treated as an envelope
        /// key.
        /// </summary>
        private static readonly HashSet<string> EnvelopeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "action", "ref", "target", "properties", "options", "preview", "maxResults",
            "find", "findEnd", "in", "scope", "occurrence", "match", "expect", "document", "items"
        };
    }

    internal static class JsonArgs
    {
        /// <summary>
        /// Returns null for a non-object element or a missing key instead of letting TryGetProperty
        /// throw; a non-string value gives its JSON text.
        /// </summary>
        public static string GetString(JsonElement element, string name)
        {
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value)) return null;
            return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
        }

        public static bool TryGetBool(JsonElement element, string name, out bool value)
        {
            value = false;
            return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var found) && ReadBool(found, out value);
        }

        public static bool TryGetDouble(JsonElement element, string name, out double value)
        {
            value = 0;
            // Both conditions must hold before ReadDouble runs, so value stays 0 whenever this
            // returns false.
            return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var found) && ReadDouble(found, out value);
        }

        public static bool ReadBool(JsonElement element, out bool value)
        {
            value = false;
            if (element.ValueKind == JsonValueKind.True) { value = true; return true; }
            if (element.ValueKind == JsonValueKind.False) { value = false; return true; }
            // Strings go through bool.TryParse, which accepts "true" or "False" but rejects "yes"
            // and "1".
            return element.ValueKind == JsonValueKind.String && bool.TryParse(element.GetString(), out value);
        }

        public static bool ReadDouble(JsonElement element, out double value)
        {
            value = 0;
            // Any kind other than a number or a string returns false with value 0.
            // NumberStyles.Float has no thousands separator, so "1e3" gives 1000 while "1,5"
            // fails.
            if (element.ValueKind == JsonValueKind.Number) { value = element.GetDouble(); return true; }
            // A numeric string is accepted as well as a JSON number, read as JSON writes numbers.
            return element.ValueKind == JsonValueKind.String && double.TryParse(element.GetString(),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
        }
    }
}
