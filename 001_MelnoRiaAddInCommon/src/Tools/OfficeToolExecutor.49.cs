/*
 * Carries out one Excel table (ListObject) tool call against a late-bound workbook, branching on
 * the action: list, get, update, delete or create. List walks every worksheet and collects one
 * line per table until MaxResults is reached. Get, update and delete look up a table by name
 * through _excelRequireListObject. Create resolves the target range and checks it for an existing
 * table before adding a new one. In preview mode, update, delete and create describe the change
 * and leave the workbook untouched.
 */
using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _excelListObject(OfficeToolCall call, dynamic app, dynamic wb)
        {
            // Both checks run before any branch, so a bad action or an unexpected property fails
            // before the workbook is touched.
            call.RequireAction("list", "get", "create", "update", "delete");
            call.ValidateProperties("name", "address", "hasHeader", "tableStyle");
            if (call.Action == "list")
            {
                List<string> rows = new List<string>();
                // COM collections are 1-based, so both loops run from 1 to Count inclusive.
                int sheetCount = (int)wb.Worksheets.Count;
                for (int i = 1; i <= sheetCount; i++)
                {
                    dynamic ws = wb.Worksheets.Item(i);
                    int listCount;
                    // If a sheet's ListObjects count can't be read, that sheet is skipped instead
                    // of failing the whole listing.
                    try { listCount = (int)ws.ListObjects.Count; } catch { continue; }
                    for (int j = 1; j <= listCount; j++)
                    {
                        dynamic lo = ws.ListObjects.Item(j);
                        string name = Convert.ToString(lo.Name) ?? "";
                        string address = "";
                        // An unreadable address is left empty so the table is still listed.
                        try { address = Convert.ToString(lo.Range.Address) ?? ""; } catch { }
                        rows.Add(string.Format("sheet={0} name={1} address={2}", Convert.ToString(ws.Name), name, address));
                        // The inner break ends only this sheet, and the check below also ends the
                        // sheet loop. For example, with MaxResults=3, two tables on sheet 1 and
                        // five on sheet 2, the result has two rows from sheet 1 and one from sheet
                        // 2.
                        if (rows.Count >= call.MaxResults) break;
                    }
                    if (rows.Count >= call.MaxResults) break;
                }
                // The reply is a count line followed by one line per table. With no tables it is
                // "listObjects=0" and a trailing newline.
                return OfficeToolExecutionResult.Ok(
                    string.Format("listObjects={0}\n", rows.Count) + string.Join("\n", rows));
            }

            if (call.Action == "get")
            {
                string name = call.RequireString("name");
                dynamic lo = _excelRequireListObject(wb, name);
                return OfficeToolExecutionResult.Ok(string.Format(
                    "name={0}\naddress={1}\nrows={2}",
                    name,
                    Convert.ToString(lo.Range.Address),
                    (int)lo.ListRows.Count));
            }

            if (call.Action == "update")
            {
                string name = call.RequireString("name");
                dynamic lo = _excelRequireListObject(wb, name);
                List<string> changed = new List<string>();

                string address = call.GetString("address");
                string tableStyle = call.GetString("tableStyle");
                // At least one of address or tableStyle must be given. When both are given, the
                // resize is applied before the style.
                if (string.IsNullOrWhiteSpace(address) && string.IsNullOrWhiteSpace(tableStyle))
                    throw new OfficeToolArgumentException(
                        "action=update needs address= (resize) and/or tableStyle=.");

                if (!string.IsNullOrWhiteSpace(address))
                {
                    // In preview the requested value is recorded, while a real run records only
                    // the key name.
                    if (call.Preview) changed.Add("address=" + address);
                    else
                    {
                        dynamic range = _excelResolveRange(wb, app, address);
                        lo.Resize(range);
                        changed.Add("address");
                    }
                }

                if (!string.IsNullOrWhiteSpace(tableStyle))
                {
                    if (call.Preview) changed.Add("tableStyle=" + tableStyle);
                    else
                    {
                        lo.TableStyle = tableStyle;
                        changed.Add("tableStyle");
                    }
                }

                // A preview joins "key=value" entries with commas, while a real run joins bare
                // keys with spaces, for example "listObjectUpdated name=T1 address tableStyle".
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview(
                        "would update ListObject " + name + ": " + string.Join(", ", changed));
                return OfficeToolExecutionResult.Ok(
                    "listObjectUpdated name=" + name + " " + string.Join(" ", changed));
            }

            if (call.Action == "delete")
            {
                string name = call.RequireString("name");
                dynamic lo = _excelRequireListObject(wb, name);
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview("would unlist ListObject " + name + " (data kept)");
                // Unlist turns the table back into a plain range, and the cell values stay in
                // place.
                lo.Unlist();
                return OfficeToolExecutionResult.Ok("listObjectDeleted=" + name + " (converted to range, data kept)");
            }

            // create
            string address2 = call.RequireString("address");
            // Only address is required for create. A blank name leaves the name Excel assigns.
            string name2 = call.GetString("name");
            bool hasHeader = true;
            // hasHeader stays true unless TryGetBool returns a value.
            if (call.TryGetBool("hasHeader", out bool hasHeaderValue))
                hasHeader = hasHeaderValue;

            dynamic range2 = _excelResolveRange(wb, app, address2);

            // Guard: a ListObject can't overlap another ListObject.
            // Detect up front so the model gets a clear nudge toward
            // update/delete instead of a raw COM error.
            dynamic existing = _excelListObjectOnRange(range2);
            if (existing != null)
            {
                // If an existing table covers exactly the requested cells, it is reported as a
                // success instead of adding a second table, so repeating the same create is
                // harmless.
                if ((bool)_excelRangesCoverSameCells(existing.Range, range2))
                {
                    string existingName = Convert.ToString(existing.Name) ?? "";
                    if (call.Preview)
                        return OfficeToolExecutionResult.Preview(
                            "would reuse ListObject " + existingName + " at " + address2);
                    return OfficeToolExecutionResult.Ok(
                        "listObjectExists name=" + existingName + " address=" + address2);
                }
                // Any partial overlap is rejected and the message reports the existing table's
                // name and address.
                string existingName2 = Convert.ToString(existing.Name) ?? "";
                throw new OfficeToolArgumentException(
                    "A table can't overlap another table. " +
                    $"Existing name={existingName2} " +
                    $"address={Convert.ToString(existing.Range.Address)}. " +
                    "Use excel_listobject action=update to resize, or pick a free range.");
            }

            if (call.Preview)
                return OfficeToolExecutionResult.Preview("would create ListObject at " + address2);

            dynamic listObject = range2.Worksheet.ListObjects.Add(
                1,                                        // xlSrcRange
                range2,                                   // source
                Type.Missing,                             // LinkSource
                hasHeader ? 1 : 2);                       // xlYes / xlNo
            // The name is set after the table is added, and only when a non-blank name was given.
            if (!string.IsNullOrWhiteSpace(name2))
                listObject.Name = name2;

            string tableStyle2 = call.GetString("tableStyle");
            // Without an explicit style, every new table gets TableStyleLight9.
            if (string.IsNullOrWhiteSpace(tableStyle2))
                tableStyle2 = "TableStyleLight9";
            listObject.TableStyle = tableStyle2;

            // This runs only on the create path, after TableStyle has been assigned.
            _excelClearListObjectBodyFill(listObject);

            // The name is read back from the table, so the reply shows Excel's generated name when
            // none was given.
            return OfficeToolExecutionResult.Ok(
                "listObjectCreated name=" + Convert.ToString(listObject.Name) +
                " address=" + address2 + " tableStyle=" + tableStyle2);
        }

    }
}
