/*
 * Reads or changes the print page setup of one Excel worksheet through late-bound COM calls on its
 * PageSetup object, as the handler for the excel.pageSetup tool call. The get action gathers
 * orientation, paper size, scaling, print area, print titles, margins, centering, header, footer
 * and gridlines into four text lines. It tolerates a failed read for the first few of these. The
 * apply action validates each supplied property and records a change description for it. It writes
 * the property to PageSetup only when the call is not a preview, so a preview runs the same
 * validation and reports the changes without touching the sheet.
 */
using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        // ---- excel.pageSetup ------------------------------------------------------
        private static OfficeToolExecutionResult _excelPageSetup(OfficeToolCall call, dynamic app, dynamic wb)
        {
            // The action and the property names are both checked before the sheet is resolved, so
            // an unknown action or a stray property fails without any COM access.
            call.RequireAction("get", "apply");
            call.ValidateProperties(
                "sheet", "orientation", "paperSize", "zoom", "fitToWidth", "fitToHeight",
                "printArea", "marginTop", "marginBottom", "marginLeft", "marginRight",
                "centerHorizontally", "centerVertically", "headerText", "footerText",
                "repeatRows", "repeatColumns", "printGridlines");
            // The sheet name is read once, with null turned into an empty string, and reused in
            // every result message.
            dynamic sh = _excelSheetOrActive(call, app, wb);
            string shName = System.Convert.ToString(sh.Name) ?? "";
            dynamic ps = sh.PageSetup;

            if (call.Action == "get")
            {
                string orientation = "";
                try
                {
                    // An orientation of 2 reports landscape and any other number reads as
                    // portrait. A failed read leaves the field empty instead of aborting the whole
                    // get.
                    int o = (int)ps.Orientation;
                    orientation = o == 2 ? "landscape" : "portrait";
                }
                catch { }

                string paperSize = "";
                try
                {
                    int ps2 = (int)ps.PaperSize;
                    // Only the five codes that the apply branch can write get names. Any other
                    // code is echoed with a prefix, so code 7 reports as paperSize7.
                    paperSize = ps2 == 9 ? "a4" : ps2 == 8 ? "a3" : ps2 == 11 ? "a5"
                        : ps2 == 1 ? "letter" : ps2 == 5 ? "legal" : $"paperSize{ps2}";
                }
                catch { }

                string scale = "";
                try
                {
                    object z = ps.Zoom;
                    // Zoom reading back as a bool marks fit-to-pages mode, which the apply branch
                    // sets by writing false to Zoom. In that case the page counts are shown
                    // instead of a percent.
                    scale = z is bool
                        ? $"fitToWidth={ps.FitToPagesWide} fitToHeight={ps.FitToPagesTall}"
                        : $"zoom={System.Convert.ToInt32(z)}%";
                }
                catch { }

                string pa = "";
                try { pa = System.Convert.ToString(ps.PrintArea) ?? ""; } catch { }

                string titleRows = "";
                try
                {
                    titleRows = $"repeatRows={System.Convert.ToString(ps.PrintTitleRows)} repeatColumns={System.Convert.ToString(ps.PrintTitleColumns)}";
                }
                catch { }

                var lines = new List<string>();
                // Trim drops the trailing space left behind when the scale text is empty after a
                // failed read.
                lines.Add($"sheet={shName} orientation={orientation} paperSize={paperSize} {scale}".Trim());
                lines.Add($"printArea={(pa.Length == 0 ? "(none)" : pa)} {titleRows}".Trim());
                // These reads sit outside any try, so a COM failure here propagates out of the
                // get. Margins print with at most one decimal, so 72.04 shows as 72 and 18.66 as
                // 18.7.
                lines.Add($"margins top={System.Convert.ToDouble(ps.TopMargin):0.#} bottom={System.Convert.ToDouble(ps.BottomMargin):0.#} " +
                          $"left={System.Convert.ToDouble(ps.LeftMargin):0.#} right={System.Convert.ToDouble(ps.RightMargin):0.#} " +
                          $"centerH={(bool)ps.CenterHorizontally} centerV={(bool)ps.CenterVertically}");
                lines.Add($"header={System.Convert.ToString(ps.CenterHeader)} footer={System.Convert.ToString(ps.CenterFooter)} " +
                          $"printGridlines={(bool)ps.PrintGridlines}");
                return OfficeToolExecutionResult.Ok(string.Join("\n", lines));
            }

            // action = apply
            bool hasZoom = call.TryGetDouble("zoom", out double zoomVal);
            bool hasFitW = call.TryGetDouble("fitToWidth", out double fitW);
            bool hasFitH = call.TryGetDouble("fitToHeight", out double fitH);
            // This check happens before any property is processed, so a conflicting call changes
            // nothing and previews nothing.
            if (hasZoom && (hasFitW || hasFitH))
                throw new OfficeToolArgumentException(
                    "zoom= and fitToWidth=/fitToHeight= are mutually exclusive.");

            var changes = new List<string>();
            string orient = call.GetString("orientation");
            // A blank or whitespace-only orientation counts as not given. The value is trimmed and
            // compared case-insensitively, but the change text keeps the caller's original
            // spelling.
            if (!string.IsNullOrWhiteSpace(orient))
            {
                int o;
                switch (orient.Trim().ToLowerInvariant())
                {
                    case "portrait": o = 1; break;
                    case "landscape": o = 2; break;
                    default: throw new OfficeToolArgumentException("orientation must be portrait|landscape.");
                }
                changes.Add($"orientation={orient}");
                if (!call.Preview) ps.Orientation = o;
            }
            string ps1 = call.GetString("paperSize");
            // This uses the same pattern as orientation, and these codes are the ones the get
            // branch turns back into names.
            if (!string.IsNullOrWhiteSpace(ps1))
            {
                int p;
                switch (ps1.Trim().ToLowerInvariant())
                {
                    case "a4": p = 9; break;
                    case "a3": p = 8; break;
                    case "a5": p = 11; break;
                    case "letter": p = 1; break;
                    case "legal": p = 5; break;
                    default: throw new OfficeToolArgumentException("paperSize must be a4|a3|a5|letter|legal.");
                }
                changes.Add($"paperSize={ps1}");
                if (!call.Preview) ps.PaperSize = p;
            }
            if (hasZoom)
            {
                // The range check runs even in preview. The write truncates to an int, so 85.7 is
                // stored as 85 while the change text still shows 85.7.
                if (zoomVal < 10 || zoomVal > 400)
                    throw new OfficeToolArgumentException("zoom must be 10..400 (percent).");
                changes.Add($"zoom={zoomVal}");
                if (!call.Preview) ps.Zoom = (int)zoomVal;
            }
            if (hasFitW || hasFitH)
            {
                // A direction that was not supplied shows as a dash, giving for example
                // fitToWidth=1 fitToHeight=-.
                changes.Add($"fitToWidth={(hasFitW ? (object)fitW : "-")} fitToHeight={(hasFitH ? (object)fitH : "-")}");
                if (!call.Preview)
                {
                    ps.Zoom = false;   // switch to FitToPagesWide/Tall mode
                    // A page count that truncates to zero or below, such as 0.5 or -1, writes
                    // false for that direction instead of a number. A direction that was not
                    // supplied keeps its current setting.
                    if (hasFitW) { if ((int)fitW > 0) ps.FitToPagesWide = (int)fitW; else ps.FitToPagesWide = false; }
                    if (hasFitH) { if ((int)fitH > 0) ps.FitToPagesTall = (int)fitH; else ps.FitToPagesTall = false; }
                }
            }
            string pa2 = call.GetString("printArea");
            if (!string.IsNullOrWhiteSpace(pa2))
            {
                string t = pa2.Trim();
                changes.Add($"printArea={t}");
                if (!call.Preview)
                {
                    // The word none, in any letter case, clears the print area by writing an empty
                    // string.
                    if (t.Equals("none", StringComparison.OrdinalIgnoreCase)) ps.PrintArea = "";
                    else
                    {
                        string a;
                        // When ExcelAddresses.TrySplit succeeds, only its second output is written
                        // as the print area. Otherwise the trimmed text is written as given.
                        ps.PrintArea = ExcelAddresses.TrySplit(t, out _, out a) ? a : t;
                    }
                }
            }
            // All four margins are written exactly as received, with no range check.
            if (call.TryGetDouble("marginTop", out double mTop))
            {
                changes.Add($"marginTop={mTop}");
                if (!call.Preview) ps.TopMargin = mTop;
            }
            if (call.TryGetDouble("marginBottom", out double mBot))
            {
                changes.Add($"marginBottom={mBot}");
                if (!call.Preview) ps.BottomMargin = mBot;
            }
            if (call.TryGetDouble("marginLeft", out double mLeft))
            {
                changes.Add($"marginLeft={mLeft}");
                if (!call.Preview) ps.LeftMargin = mLeft;
            }
            if (call.TryGetDouble("marginRight", out double mRight))
            {
                changes.Add($"marginRight={mRight}");
                if (!call.Preview) ps.RightMargin = mRight;
            }
            if (call.TryGetBool("centerHorizontally", out bool cH))
            {
                changes.Add($"centerHorizontally={cH}");
                if (!call.Preview) ps.CenterHorizontally = cH;
            }
            if (call.TryGetBool("centerVertically", out bool cV))
            {
                changes.Add($"centerVertically={cV}");
                if (!call.Preview) ps.CenterVertically = cV;
            }
            // Header, footer and print titles are keyed on the property being present, not on it
            // being non-blank, so an explicit empty or null value writes an empty string. The
            // change text is cut to 40 characters by _shorten, but the full text is written.
            if (call.HasProperty("headerText"))
            {
                string ht = call.GetString("headerText") ?? "";
                changes.Add($"headerText={_shorten(ht, 40)}");
                if (!call.Preview) ps.CenterHeader = ht;
            }
            if (call.HasProperty("footerText"))
            {
                string ft = call.GetString("footerText") ?? "";
                changes.Add($"footerText={_shorten(ft, 40)}");
                if (!call.Preview) ps.CenterFooter = ft;
            }
            if (call.HasProperty("repeatRows"))
            {
                string rr = call.GetString("repeatRows") ?? "";
                changes.Add($"repeatRows={rr}");
                if (!call.Preview) ps.PrintTitleRows = rr;
            }
            if (call.HasProperty("repeatColumns"))
            {
                string rc = call.GetString("repeatColumns") ?? "";
                changes.Add($"repeatColumns={rc}");
                if (!call.Preview) ps.PrintTitleColumns = rc;
            }
            if (call.TryGetBool("printGridlines", out bool pgl))
            {
                changes.Add($"printGridlines={pgl}");
                if (!call.Preview) ps.PrintGridlines = pgl;
            }
            // This count is checked only after every property has been processed. An apply whose
            // supplied values were all blank, such as an orientation of only spaces, ends here,
            // also in preview.
            if (changes.Count == 0)
                throw new OfficeToolArgumentException(
                    "action=apply needs at least one page setup property (orientation, paperSize, zoom, " +
                    "fitToWidth/fitToHeight, printArea, margins, centerHorizontally/centerVertically, " +
                    "headerText/footerText, repeatRows/repeatColumns, printGridlines).");

            // The preview message joins changes with a comma and a space. The real result joins
            // them with a bare comma, for example pageSetupUpdated sheet=Sheet1
            // orientation=landscape,zoom=80.
            if (call.Preview)
                return OfficeToolExecutionResult.Preview(
                    $"would update page setup sheet={shName}: {string.Join(", ", changes)}");
            return OfficeToolExecutionResult.Ok(
                $"pageSetupUpdated sheet={shName} {string.Join(",", changes)}");
        }
    }
}
