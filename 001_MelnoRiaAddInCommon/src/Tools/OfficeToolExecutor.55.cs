/*
 * Reads or applies cell formatting on one resolved Excel range, chosen by the call's action of
 * "get" or "apply". A get returns the range's current format values and ignores any format
 * properties supplied. An apply handles each named property in a fixed order. With Preview set, it
 * only records "name=value" entries; otherwise it sets the COM property and records the name.
 * After that it may auto-fit rows and apply the generic "range" and "font" property bags. The
 * collected entries form the result message, and an empty list becomes a failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _excelFormat(OfficeToolCall call, dynamic app, dynamic wb)
        {
            call.RequireAction("get", "apply");
            call.ValidateProperties("address", "numberFormat", "bold", "underline", "fontName", "fontSize", "fillColor", "border", "alignHorizontal", "alignVertical", "wrapText", "columnWidth", "rowHeight", "range", "font");

            // The canonical form of the address is computed once and reused in every error and
            // result message below.
            string addr = call.RequireString("address");
            dynamic range = _excelResolveRange(wb, app, addr);
            string canonical = _excelDescribeAddress(range, addr);

            if (call.Action == "get")
            {
                // Each read is passed as a lambda so that the property access itself runs inside
                // _excelReadVariant rather than before the call.
                return OfficeToolExecutionResult.Ok(FormatGetEcho(
                    typeof(ExcelFormatContract),
                    canonical,
                    _excelReadVariant(() => range.NumberFormat),
                    _excelReadVariant(() => range.Font.Bold),
                    _excelReadVariant(() => range.Font.Underline),
                    _excelReadVariant(() => range.Font.Name),
                    _excelReadVariant(() => range.Font.Size),
                    _excelReadVariant(() => range.WrapText),
                    _excelReadVariant(() => range.ColumnWidth),
                    _excelReadVariant(() => range.RowHeight),
                    _excelFillHex(range)));
            }

            // Collects one entry per handled property; its count decides between failure and
            // success at the end.
            var changed = new List<string>();

            string numberFormat = call.GetString("numberFormat");
            if (!string.IsNullOrWhiteSpace(numberFormat))
            {
                // The format is normalised before the preview branch, so a preview shows the
                // normalised string rather than the raw input.
                numberFormat = _excelInvariantNumberFormat(numberFormat);
                if (call.Preview)
                    changed.Add("numberFormat=" + numberFormat);
                else
                {
                    // The specific catch must stay ahead of the general one; argument errors get
                    // only the address prefix, while any other failure also gets the hint about
                    // where NumberFormat is rejected.
                    try
                    {
                        _excelSetInvariantNumberFormat(range, numberFormat);
                    }
                    catch (OfficeToolArgumentException ex)
                    {
                        throw new OfficeToolArgumentException("Cannot set numberFormat on " + canonical + ": " + ex.Message);
                    }
                    catch (Exception ex)
                    {
                        throw new OfficeToolArgumentException("Cannot set numberFormat on " + canonical + ": " + ex.Message + ". Pivot fields, protected sheets, and some merged ranges reject NumberFormat — format the source data sheet instead.");
                    }

                    changed.Add("numberFormat");
                }
            }

            bool b;
            // TryGetBool gates on presence, so an absent key leaves the font untouched while an
            // explicit false turns bold off.
            if (call.TryGetBool("bold", out b))
            {
                if (call.Preview)
                    changed.Add("bold=" + b);
                else
                {
                    range.Font.Bold = b;
                    changed.Add("bold");
                }
            }

            bool u;
            if (call.TryGetBool("underline", out u))
            {
                if (call.Preview)
                    changed.Add("underline=" + u);
                else
                {
                    // True writes 2 and false writes -4142; no other underline style can be chosen
                    // here.
                    range.Font.Underline = u ? 2 : -4142;
                    changed.Add("underline");
                }
            }

            string fontName = call.GetString("fontName");
            if (!string.IsNullOrWhiteSpace(fontName))
            {
                if (call.Preview)
                    changed.Add("fontName=" + fontName);
                else
                {
                    range.Font.Name = fontName;
                    changed.Add("fontName");
                }
            }

            double fontSize;
            if (call.TryGetDouble("fontSize", out fontSize))
            {
                if (call.Preview)
                    changed.Add("fontSize=" + fontSize);
                else
                {
                    range.Font.Size = fontSize;
                    changed.Add("fontSize");
                }
            }

            string fillColor = call.GetString("fillColor");
            if (!string.IsNullOrWhiteSpace(fillColor))
            {
                // The table-body check runs before the preview branch, so a preview over a
                // ListObject body fails the same way an apply would.
                if (_excelFillHitsTableBody(range))
                    throw new OfficeToolArgumentException("fillColor is a table-header role. The range intersects a ListObject data body. Apply fillColor to the header row only; body tint comes from tableStyle.");
                if (call.Preview)
                    changed.Add("fillColor=" + fillColor);
                else if (ExcelOleColor.IsClear(fillColor))
                {
                    range.Interior.ColorIndex = -4142;
                    changed.Add("fillColor=none");
                }
                else
                {
                    range.Interior.Color = ExcelOleColor.Parse(fillColor);
                    changed.Add("fillColor");
                }
            }

            string border = call.GetString("border");
            if (!string.IsNullOrWhiteSpace(border))
            {
                // The preview branch comes before the value check, so any non-blank border text is
                // recorded in preview; only an apply throws for values other than none or outline
                // (compared case-insensitively).
                if (call.Preview)
                    changed.Add("border=" + border);
                else if (string.Equals(border, "none", StringComparison.OrdinalIgnoreCase))
                {
                    range.Borders.LineStyle = -4142;
                    changed.Add("border=none");
                }
                else if (string.Equals(border, "outline", StringComparison.OrdinalIgnoreCase))
                {
                    range.BorderAround(LineStyle: 1);
                    changed.Add("border=outline");
                }
                else
                    throw new OfficeToolArgumentException("border must be outline or none.");
            }

            string ha = call.GetString("alignHorizontal");
            if (!string.IsNullOrWhiteSpace(ha))
            {
                int haVal;
                // Unlike border, alignment values are validated before the preview branch, so an
                // unknown value throws even in preview; the preview entry still shows the
                // untrimmed input.
                switch (ha.Trim().ToLowerInvariant())
                {
                    case "general": haVal = 1; break;
                    case "left": haVal = -4131; break;
                    case "center": haVal = -4108; break;
                    case "right": haVal = -4152; break;
                    default: throw new OfficeToolArgumentException("alignHorizontal must be general|left|center|right.");
                }
                if (call.Preview)
                    changed.Add("alignHorizontal=" + ha);
                else
                {
                    range.HorizontalAlignment = haVal;
                    changed.Add("alignHorizontal");
                }
            }

            string va = call.GetString("alignVertical");
            if (!string.IsNullOrWhiteSpace(va))
            {
                int vaVal;
                switch (va.Trim().ToLowerInvariant())
                {
                    case "top": vaVal = -4160; break;
                    case "center": vaVal = -4108; break;
                    case "bottom": vaVal = -4107; break;
                    default: throw new OfficeToolArgumentException("alignVertical must be top|center|bottom.");
                }
                if (call.Preview)
                    changed.Add("alignVertical=" + va);
                else
                {
                    range.VerticalAlignment = vaVal;
                    changed.Add("alignVertical");
                }
            }

            // wrapApplied becomes true only when an apply actually turns wrapping on; a preview,
            // or setting wrap to false, leaves it false.
            bool wrapApplied = false;
            bool wrap;
            if (call.TryGetBool("wrapText", out wrap))
            {
                if (call.Preview)
                    changed.Add("wrapText=" + wrap);
                else
                {
                    range.WrapText = wrap;
                    changed.Add("wrapText");
                    wrapApplied = wrap;
                }
            }

            // Set only after a successful width change; it lets the autofit check below consider
            // wrap that was already on the range.
            bool coveredGridMutated = false;
            double columnWidth;
            if (call.TryGetDouble("columnWidth", out columnWidth))
            {
                if (call.Preview)
                    changed.Add("columnWidth=" + columnWidth);
                else
                {
                    try
                    {
                        range.ColumnWidth = columnWidth;
                    }
                    catch (Exception ex)
                    {
                        throw new OfficeToolArgumentException("Cannot set columnWidth on " + canonical + ": " + ex.Message + ". Full columns reject ColumnWidth when they cross merged cells — address a bounded range instead (A1:A20, not A:A).");
                    }
                    changed.Add("columnWidth");
                    coveredGridMutated = true;
                }
            }

            double rowHeight;
            if (call.TryGetDouble("rowHeight", out rowHeight))
            {
                if (call.Preview)
                    changed.Add("rowHeight=" + rowHeight);
                else
                {
                    range.RowHeight = rowHeight;
                    changed.Add("rowHeight");
                }
            }

            // The first argument is whether wrap is now in effect, either just turned on or
            // present after a width change. For example, wrapText=true with no rowHeight passes
            // (true, false). The final decision comes from ExcelFormatContract.ShouldAutofitRows,
            // and it is never made in preview.
            if (!call.Preview && ExcelFormatContract.ShouldAutofitRows(wrapApplied || (coveredGridMutated && _excelRangeHasWrap(range)), call.HasProperty("rowHeight")))
            {
                range.Rows.AutoFit();
                changed.Add("rowAutoFit");
            }

            // The range bag is always applied, while the font bag runs only when a "font" key is
            // present; entries from both are appended after the named properties.
            changed.AddRange(_applyObjectBag(range, call, "range", call.Preview));
            if (call.HasProperty("font"))
                changed.AddRange(_applyObjectBag(range.Font, call, "font", call.Preview));

            // Reached only when no recognised property produced an entry, in preview and apply
            // alike, because every handled property adds exactly one entry.
            if (changed.Count == 0)
                return OfficeToolExecutionResult.Fail("No format properties provided.");
            if (call.Preview)
                return OfficeToolExecutionResult.Preview("would apply at " + canonical + ": " + string.Join(", ", changed));
            // With bold=true and fontSize=12 applied, the message is "changed=2 address=", then
            // the canonical address, then " bold,fontSize". Entries here are joined by a bare
            // comma, whereas the preview message uses ", ".
            return OfficeToolExecutionResult.Ok("changed=" + changed.Count + " address=" + canonical + " " + string.Join(",", changed));
        }
    }
}
