namespace MelnoRia.AddIn.Common.Tools {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Text.Json;

    /// <summary>
    /// Reflection over a live Word object model: property names are read
    /// from the typelib's own documentation, property values are read/written by
    /// invoking -- so no Microsoft.Office.Interop.Word metadata is referenced and
    /// a missing type library degrades to "can't expose a bag", never "won't load".
    /// </summary>
    internal static class ComMembers {
        /// <summary>Word's wdUndefinedValue sentinel (9999999): the value differs across the range.</summary>
        public const int Undefined = 9999999;

        /// <summary>
        /// Matched case-insensitively, so "password" or "PARENT" is refused just like the exact
        /// spelling.
        /// </summary>
        private static readonly HashSet<string> _deniedExact = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "SentOnBehalfOfName", "SenderEmailAddress", "SenderName", "Password",
            "WritePassword", "Application", "Parent", "Session"
        };

        /// <summary>
        /// Keyed by "clr:" or "com:" plus the type name, so a CLR and a COM type with the same name
        /// never share an entry.
        /// </summary>
        private static readonly Dictionary<string, string[]> _nameCache = new Dictionary<string, string[]>(StringComparer.Ordinal);

        /// <summary>
        /// The target's property names, PascalCase as COM or the CLR spells
        /// them. Only properties are listed, never methods. Cached per type.
        /// </summary>
        public static IReadOnlyList<string> Names(object target) {
            if (!Marshal.IsComObject(target)) {
                // The CLR full name keys the cache; Name is only used when FullName is null.
                return _cached("clr:" + (target.GetType().FullName ?? target.GetType().Name), delegate {
                    return _clrNames(target);
                });
            }
            ITypeInfo info = _typeInfo(target);
            // Member id -1 asks the type info for the name of the type itself, which serves as the
            // cache key.
            return _cached("com:" + _documentation(info, -1), delegate {
                return _comNames(info);
            });
        }

        /// <summary>
        /// The PascalCase property name a bag key refers to — case-insensitive,
        /// so paragraphs[0].font.outlinelevel and .OutlineLevel are the same ask.
        /// A name the object does not have is refused with the names it does.
        /// </summary>
        public static string ResolveName(object target, string requested, string label) {
            IReadOnlyList<string> available = Names(target);
            foreach (string name in available) {
                // The first case-insensitive match wins; names differing only by case would
                // resolve to whichever sorts first.
                if (string.Equals(name, requested, StringComparison.OrdinalIgnoreCase)) {
                    return name;
                }
            }
            throw new OfficeToolArgumentException(
                label + "." + requested + " is not a property of the " + label + " object. " +
                "Available: " + string.Join(", ", available.Select(Camel)));
        }

        /// <summary>
        /// JSON -> the CLR object a COM property expects: booleans, numbers and
        /// strings pass through; ISO date strings become DateTime. VBA constant
        /// names, objects, arrays and any other kind are refused.
        /// </summary>
        public static object Coerce(JsonElement value, string label, string name) {
            switch (value.ValueKind) {
            case JsonValueKind.True: return (object)true;
            case JsonValueKind.False: return (object)false;
            case JsonValueKind.String: {
                string text = value.GetString() ?? "";
                // Only "wd" followed by an uppercase letter counts, so "wdUnderline" is refused
                // while "wd", "words" and "wd1" pass as text.
                if (text.Length > 2 && text.StartsWith("wd", StringComparison.OrdinalIgnoreCase)
                    && char.IsLetter(text[2]) && char.IsUpper(text[2])) {
                    throw new OfficeToolArgumentException(
                        label + "." + name + "=" + text + " is a VBA constant name. " +
                        "Pass true/false or the numeric value the object model expects, not wd… (e.g. font.underline=true).");
                }
                DateTime date;
                // Exact invariant patterns only; "2024-05-01" becomes a DateTime, while a trailing
                // zone or fraction leaves the text as a plain string.
                string[] patterns = { "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm" };
                if (DateTime.TryParseExact(text, patterns, CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out date)) {
                    return (object)date;
                }
                return (object)text;
            }
            case JsonValueKind.Number: {
                int integer;
                // Whole numbers that fit in 32 bits become int; 3.5 or 3000000000 fall through to
                // double.
                if (value.TryGetInt32(out integer)) {
                    return (object)integer;
                }
                return (object)value.GetDouble();
            }
            case JsonValueKind.Object:
            case JsonValueKind.Array:
                throw new OfficeToolArgumentException(
                    label + "." + name + " needs a boolean, number or string — got " + value.ValueKind + ". " +
                    "A nested object cannot ride in the " + label + " bag — pass '" + Camel(name) + "' as its own top-level argument if the tool offers one (e.g. font={...}).");
            default:
                throw new OfficeToolArgumentException(
                    label + "." + name + " needs a boolean, number or string — got " + value.ValueKind + ". " +
                    "Pass the value the " + label + " object model expects for that property.");
            }
        }

        /// <summary>
        /// Deny checks run on the model's spelling (trimmed) BEFORE resolve or
        /// Set. A denied name must not resolve to a permitted sibling; if later
        /// COM code ever case-folds names again, this reject cannot be bypassed
        /// by spelling.
        /// </summary>
        public static void RejectIfDenied(string requested, string label) {
            // A null or blank name is let through here; resolution then refuses it as not a
            // property.
            string name = (requested ?? "").Trim();
            if (name.Length == 0) {
                return;
            }
            // Prefix match covers Protect, ProtectionType and any other Protect* member, in any
            // case.
            bool protectFamily = name.StartsWith("Protect", StringComparison.OrdinalIgnoreCase);
            if (!_deniedExact.Contains(name) && !protectFamily) {
                return;
            }
            throw new OfficeToolArgumentException(
                label + "." + Camel(name) + " is denied. " +
                "Sender identity, Password/WritePassword, Protect*, Application/Parent/Session are not bag properties. " +
                "Workbook protection uses excel_workbook action=update protect= with password=.");
        }

        /// <summary>
        /// The pairs an assignment asserts: one per scalar leaf, nested objects
        /// walked by the same rules the top level gets (attribute refusal,
        /// denied-name rejection per leaf). A scalar is its own single pair.
        /// Lets a no-op proof verify every leaf landed, not just the first one.
        /// </summary>
        public static List<string> Echoes(string resolvedName, JsonElement value, string label) {
            // A scalar or array goes through Coerce, so an array is refused here as it is in Set.
            if (value.ValueKind != JsonValueKind.Object) {
                return new List<string>{ Camel(resolvedName) + "=" + Render(Coerce(value, label, resolvedName)) };
            }
            List<string> pairs = new List<string>();
            string parent = Camel(resolvedName);
            foreach (JsonProperty leaf in value.EnumerateObject()) {
                // Each leaf name is checked before recursion, so a denied name nested at any depth
                // is refused.
                RejectIfDenied(leaf.Name, label + "." + parent);
                pairs.AddRange(Echoes(parent + "." + Camel(leaf.Name), leaf.Value, label));
            }
            return pairs;
        }

        /// <summary>
        /// Set a property on a live object — an IDispatch call for a COM
        /// object, reflection otherwise. Returns the PascalCase name that was
        /// set (for the echo). A nested JSON object is set leaf by leaf on the
        /// object the property holds (paragraphs[0].font), with the same rules.
        /// </summary>
        public static string Set(object target, string requested, JsonElement value, string label) {
            // The deny check runs on the raw request before resolution, so a denied spelling never
            // reaches ResolveName.
            RejectIfDenied(requested, label);
            if (value.ValueKind == JsonValueKind.Object) {
                return _setOnChild(target, requested, value, label);
            }
            string name = ResolveName(target, requested, label);
            object coerced = Coerce(value, label, name);
            // A "#rrggbb" string for a property whose name ends in Color (Color,
            // HighlightColor, BorderColor...) becomes the OLE color value the
            // object model expects; HighlightColorIndex does not match.
            string requestedHex = coerced as string;
            // Only strings starting with "#" are converted; a bare "ff0000" is sent as a string
            // unchanged.
            if (requestedHex != null
                && requestedHex.StartsWith("#", StringComparison.Ordinal)
                && name.EndsWith("Color", StringComparison.OrdinalIgnoreCase)) {
                coerced = ExcelOleColor.Parse(requestedHex);
            }
            try {
                if (Marshal.IsComObject(target)) {
                    target.GetType().InvokeMember(name,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty,
                        null, target, new object[]{ coerced });
                } else {
                    // The CLR path converts the coerced value to the property's own type, so an
                    // int may be set on a double property.
                    PropertyInfo property = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public)
                        ?? throw new OfficeToolArgumentException(label + "." + name + " cannot be read.");
                    property.SetValue(target, Convert.ChangeType(coerced, property.PropertyType, CultureInfo.InvariantCulture));
                }
            } catch (OfficeToolArgumentException) {
                // Rethrown untouched so our own messages are not wrapped a second time as "was
                // rejected".
                throw;
            } catch (Exception ex) {
                // Unwrap the invocation wrapper so the message names the real cause.
                Exception inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                throw new OfficeToolArgumentException(label + "." + Camel(name) + "=" + Render(coerced) +
                    " was rejected: " + inner.Message);
            }
            return name;
        }

        /// <summary>
        /// The target property holds an object — set the pairs on THAT object.
        /// A value that is missing or reads as scalar (a string font family, a
        /// date) is refused: writing pairs onto a .NET string would echo ok
        /// over a mutation that never happened.
        /// </summary>
        private static string _setOnChild(object target, string requested, JsonElement value, string label) {
            string name = ResolveName(target, requested, label);
            object child;
            // A string or date is scalar and is refused here, as is a null child or a failed read.
            if (!TryRead(target, name, out child) || child == null || Scalar(child) != null) {
                throw new OfficeToolArgumentException(
                    label + "." + name + " needs a boolean, number or string — got " + value.ValueKind + ". " +
                    "A nested object cannot ride in the " + label + " bag — pass '" + Camel(name) + "' as its own top-level argument if the tool offers one (e.g. font={...}).");
            }
            string childLabel = label + "." + Camel(name);
            foreach (JsonProperty leaf in value.EnumerateObject()) {
                // Each leaf goes back through Set, so the deny check, coercion, color conversion
                // and nesting apply at every level.
                Set(child, leaf.Name, leaf.Value, childLabel);
            }
            return name;
        }

        /// <summary>
        /// Read a property value; a read that throws answers false rather than
        /// killing the read.
        /// </summary>
        public static bool TryRead(object target, string name, out object value) {
            value = null;
            try {
                value = target.GetType().InvokeMember(name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty,
                    null, target, Array.Empty<object>());
                return true;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// A property value as the string an assignment would have to echo to
        /// prove it — or null when the value is not a scalar.
        /// </summary>
        public static string Scalar(object value) {
            // DBNull is read as a value that differs across the range.
            if (value is DBNull) {
                return "mixed";
            }
            if (value is bool) {
                return (bool)value ? "True" : "False";
            }
            if (value is string) {
                return (string)value;
            }
            if (value is int) {
                // The Undefined sentinel 9999999 reports "mixed" rather than a number; short and
                // byte cannot hold it.
                return ((int)value != Undefined) ? ((int)value).ToString(CultureInfo.InvariantCulture) : "mixed";
            }
            if (value is long) {
                return (long)value != Undefined ? ((long)value).ToString(CultureInfo.InvariantCulture) : "mixed";
            }
            if (value is short) {
                return ((short)value).ToString(CultureInfo.InvariantCulture);
            }
            if (value is byte) {
                return ((byte)value).ToString(CultureInfo.InvariantCulture);
            }
            if (value is float) {
                // At most three decimals: 12.5 gives "12.5", 1.23456 gives "1.235" and 2.0 gives
                // "2".
                return ((float)value).ToString("0.###", CultureInfo.InvariantCulture);
            }
            if (value is double) {
                return ((double)value).ToString("0.###", CultureInfo.InvariantCulture);
            }
            if (value is decimal) {
                return ((decimal)value).ToString("0.###", CultureInfo.InvariantCulture);
            }
            return null;
        }

        /// <summary>
        /// "Name=currentValue" for every scalar property whose live value differs
        /// from its factory default — the attributes (or style/theme) a change
        /// would have to set for the result to carry this look. A property whose
        /// read throws is not a deviation.
        /// </summary>
        public static List<string> Deviations(object actual, object baseline) {
            List<string> deviations = new List<string>();
            foreach (string name in Names(actual)) {
                object liveValue;
                // A property the baseline or the live object cannot read is skipped rather than
                // reported.
                if (!TryRead(actual, name, out liveValue)) {
                    continue;
                }
                string live = Scalar(liveValue);
                if (live == null) {
                    continue;
                }
                object baseValue;
                if (!TryRead(baseline, name, out baseValue)) {
                    continue;
                }
                string basis = Scalar(baseValue);
                // Reported only when both sides are scalar; a "mixed" live value against a
                // concrete baseline counts as a deviation.
                if (basis != null && !string.Equals(live, basis, StringComparison.Ordinal)) {
                    deviations.Add(Camel(name) + "=" + live);
                }
            }
            return deviations;
        }

        /// <summary>
        /// The model's spelling of a property: PascalCase in, camelCase out
        /// (the echo the audit trail speaks).
        /// </summary>
        public static string Camel(string name) {
            // Only the first character is lowered: "OutlineLevel" gives "outlineLevel" and "HTML"
            // gives "hTML".
            return name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name.Substring(1);
        }

        public static string Render(object value) {
            string text;
            if (value is bool) {
                // Lower-case booleans match the JSON spelling, unlike Scalar, which returns
                // "True"/"False".
                text = (bool)value ? "true" : "false";
            }
            else {
                text = Convert.ToString(value, CultureInfo.InvariantCulture);
                if (text == null)
                    return "";
            }

            return text;
        }

        /// <summary>
        /// The builder runs outside the lock, so two threads may both build one type's names; the
        /// later write wins with equal content.
        /// </summary>
        private static IReadOnlyList<string> _cached(string key, Func<string[]> build) {
            lock (_nameCache) {
                string[] cached;
                if (_nameCache.TryGetValue(key, out cached)) {
                    return cached;
                }
            }
            string[] built = build();
            lock (_nameCache) {
                _nameCache[key] = built;
            }
            return built;
        }

        private static string[] _clrNames(object target) {
            return target.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(delegate(PropertyInfo property) { return property.GetIndexParameters().Length == 0; })
                .Select(delegate(PropertyInfo property) { return property.Name; })
                .OrderBy(delegate(string name) { return name; }, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        // Property getters, putters and putref members of the type's functions;
        // every other invoke kind is a method and is skipped.
        private static string[] _comNames(ITypeInfo info) {
            IntPtr attribute;
            // The TYPEATTR must be released in the finally below, even if a function descriptor
            // read throws.
            info.GetTypeAttr(out attribute);
            try {
                System.Runtime.InteropServices.ComTypes.TYPEATTR type = (System.Runtime.InteropServices.ComTypes.TYPEATTR)Marshal.PtrToStructure(attribute, typeof(System.Runtime.InteropServices.ComTypes.TYPEATTR));
                // Sorted case-insensitively, and a property with get and put members is listed
                // once.
                SortedSet<string> names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int index = 0; index < type.cFuncs; index++) {
                    IntPtr descPtr;
                    info.GetFuncDesc(index, out descPtr);
                    try {
                        System.Runtime.InteropServices.ComTypes.FUNCDESC func = (System.Runtime.InteropServices.ComTypes.FUNCDESC)Marshal.PtrToStructure(descPtr, typeof(System.Runtime.InteropServices.ComTypes.FUNCDESC));
                        if (func.invkind != System.Runtime.InteropServices.ComTypes.INVOKEKIND.INVOKE_PROPERTYGET
                            && func.invkind != System.Runtime.InteropServices.ComTypes.INVOKEKIND.INVOKE_PROPERTYPUT
                            && func.invkind != System.Runtime.InteropServices.ComTypes.INVOKEKIND.INVOKE_PROPERTYPUTREF) {
                            continue;
                        }
                        string name = _documentation(info, func.memid);
                        if (name.Length > 0) {
                            names.Add(name);
                        }
                    } finally {
                        // Each FUNCDESC is released even when it is skipped as a method.
                        info.ReleaseFuncDesc(descPtr);
                    }
                }
                return names.ToArray();
            } finally {
                info.ReleaseTypeAttr(attribute);
            }
        }

        // IDispatch comes from our own [ComImport] declaration (no Interop
        // metadata referenced); only its first two vtable slots are needed.
        [ComImport]
        [Guid("00020400-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDispatchLite {
            void GetTypeInfoCount(out uint count);
            void GetTypeInfo(uint index, uint localeId, out ITypeInfo typeInfo);
        }

        private static ITypeInfo _typeInfo(object target) {
            IDispatchLite dispatch = target as IDispatchLite;
            if (dispatch == null) {
                // A COM object without IDispatch cannot be enumerated, so the refusal is an
                // argument error rather than a crash.
                throw new OfficeToolArgumentException("This Word object exposes no IDispatch, so its properties cannot be addressed by name.");
            }
            uint count;
            dispatch.GetTypeInfoCount(out count);
            if (count == 0) {
                throw new OfficeToolArgumentException("This Word object carries no type information, so its property names are unknown.");
            }
            ITypeInfo info;
            // Type info index 0 with locale 0 is used.
            dispatch.GetTypeInfo(0, 0, out info);
            return info;
        }

        private static string _documentation(ITypeInfo info, int memberId) {
            string name, docString, helpFile;
            int helpContext;
            info.GetDocumentation(memberId, out name, out docString, out helpContext, out helpFile);
            // A member without a name comes back empty and is left out of the list.
            return name ?? "";
        }
    }
}
