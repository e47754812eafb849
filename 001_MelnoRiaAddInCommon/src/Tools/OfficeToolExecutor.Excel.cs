/*
 * Normalizes Excel number format strings and writes them to a COM range.
 * _excelInvariantNumberFormat maps a few thousands-separator and date spellings to US-style
 * patterns, then _excelForceUsDateTokens prefixes date-looking results with the [$-409] locale
 * tag. _excelSetInvariantNumberFormat writes NumberFormat through reflection under the en-US
 * culture. If Excel rejects that write, it formats the first table column whose data body overlaps
 * the range. If no such column is found, it throws OfficeToolArgumentException.
 */
namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>Excel COM workbook handlers.</summary>
    public static partial class OfficeToolExecutor
    {
        // ----------- Number format helpers -----------

        private static string _excelInvariantNumberFormat(string format)
        {
            string mapped;
            // Input is trimmed before matching, so padded text still hits a case, and formats that
            // match no case pass through trimmed. For example, " #'##0 " becomes "#,##0".
            switch (format.Trim())
            {
                case "#'##0":
                case "#,###,###,##0":
                    mapped = "#,##0";
                    break;
                case "#'##0.00":
                case "#,###,###,##0.00":
                    mapped = "#,##0.00";
                    break;
                // Only these exact spellings are matched, so mixed-case input such as "Tt.Mm.Jjjj"
                // falls to the default case unchanged.
                case "TT.MM.JJJJ":
                case "tt.mm.jjjj":
                case "DD.MM.YYYY":
                    mapped = "dd.mm.yyyy";
                    break;
                default:
                    mapped = format.Trim();
                    break;
            }

            return _excelForceUsDateTokens(mapped);
        }

        private static string _excelForceUsDateTokens(string format)
        {
            // A format that already starts with a locale tag is returned as is, so the prefix is
            // never added twice.
            if (format.StartsWith("[$-", System.StringComparison.Ordinal))
            {
                return format;
            }

            // Heuristic: treat as date format if it contains y/m/d/h/s tokens.
            string t = format.ToLowerInvariant();
            // The test is a substring search on the lowercased text. For example, "dd.mm.yyyy"
            // becomes "[$-409]dd.mm.yyyy", while "#,##0.00" contains none of the tokens and stays
            // as it is.
            bool looksLikeDate = t.Contains("yy") || t.Contains("dd") ||
                                 t.Contains("hh") || t.Contains("ss") ||
                                 t.Contains("jj") || t.Contains("tt");
            return looksLikeDate ? "[$-409]" + format : format;
        }

        private static void _excelSetInvariantNumberFormat(dynamic range, string invariantFormat)
        {
            try
            {
                _excelAssignNumberFormat(range, invariantFormat);
            }
            catch (System.Exception ex)
            {
                // The original error is swallowed only when the table-column fallback succeeds;
                // otherwise it is reported with guidance for the caller.
                if (_excelTrySetListColumnNumberFormat(range, invariantFormat))
                {
                    return;
                }

                throw new OfficeToolArgumentException(
                    "Cannot set numberFormat on the range: " + ex.Message +
                    ". Pivot fields, protected sheets, and some merged ranges reject NumberFormat — format the source data sheet instead.");
            }
        }

        private static void _excelAssignNumberFormat(dynamic range, string invariantFormat)
        {
            var invariant = System.Globalization.CultureInfo.GetCultureInfo("en-US");
            object boxed = range;
            // Casting to object makes GetType a plain call on the runtime COM wrapper, and
            // InvokeMember passes the en-US culture along with the property set.
            boxed.GetType().InvokeMember(
                "NumberFormat",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.SetProperty,
                null,
                boxed,
                new object[] { invariantFormat },
                invariant);
        }

        private static bool _excelTrySetListColumnNumberFormat(dynamic range, string invariantFormat)
        {
            try
            {
                dynamic ws = range.Worksheet;
                dynamic app = range.Application;
                // ListObjects is a 1-based COM collection, hence the loop from 1 to Count
                // inclusive.
                int listCount = ws.ListObjects.Count;

                for (int i = 1; i <= listCount; i++)
                {
                    dynamic lo = ws.ListObjects.Item(i);
                    dynamic dataBody = null;
                    try
                    {
                        // Tables whose DataBodyRange cannot be read are skipped rather than ending
                        // the search.
                        dataBody = lo.DataBodyRange;
                    }
                    catch
                    {
                        continue;
                    }

                    if (dataBody == null)
                    {
                        continue;
                    }

                    // Intersect gives null when the range and the table body do not overlap, so
                    // such tables are passed over.
                    dynamic overlap = app.Intersect(range, dataBody);
                    if (overlap == null)
                    {
                        continue;
                    }

                    int columnCount = lo.ListColumns.Count;
                    for (int c = 1; c <= columnCount; c++)
                    {
                        dynamic column = lo.ListColumns.Item(c);
                        dynamic columnBody = null;
                        try
                        {
                            columnBody = column.DataBodyRange;
                        }
                        catch
                        {
                            continue;
                        }

                        if (columnBody == null)
                        {
                            continue;
                        }

                        dynamic columnOverlap = app.Intersect(range, columnBody);
                        if (columnOverlap == null)
                        {
                            continue;
                        }

                        // The whole column body is formatted, not just the requested range, and
                        // the search stops at the first overlapping column, so later overlapping
                        // columns keep their format.
                        _excelAssignNumberFormat(columnBody, invariantFormat);
                        return true;
                    }
                }
            }
            catch
            {
                // Any COM failure during the search yields false, so the caller throws its own
                // message.
                return false;
            }

            return false;
        }
    }
}
