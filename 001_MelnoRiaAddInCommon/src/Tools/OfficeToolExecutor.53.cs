/*
 * Handles workbook-level defined names for an Excel tool call. It can list names up to a result
 * cap, read one, or delete, update or create one. For the three changing actions, a preview call
 * returns a message instead of acting. The action is checked against five allowed values first.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using MelnoRia.Core;

namespace MelnoRia.AddIn.Common.Tools;

public static partial class OfficeToolExecutor
{
    private static OfficeToolExecutionResult _excelName(OfficeToolCall call, dynamic app, dynamic wb)
    {
        // Because only five actions pass this check, any call that gets past get, delete and
        // update is a create.
        call.RequireAction("list", "get", "create", "update", "delete");
        call.ValidateProperties("name", "address", "refersTo");

        if (call.Action == "list")
        {
            var items = new List<string>();
            int count = (int)wb.Names.Count;
            // Names is 1-based and the loop stops at MaxResults, but the header still shows the
            // full count: 12 names with MaxResults 5 gives names=12 and five lines.
            for (int i = 1; i <= count && items.Count < call.MaxResults; i++)
            {
                var n = wb.Names.Item(i);
                items.Add(string.Format("name={0} refersTo={1}", Convert.ToString(n.Name), Convert.ToString(n.RefersTo)));
            }
            return OfficeToolExecutionResult.Ok(string.Format("names={0}\n", count) + string.Join("\n", items));
        }

        string name = call.RequireString("name");
        if (call.Action == "get")
        {
            var n = wb.Names.Item(name);
            return OfficeToolExecutionResult.Ok(string.Format("name={0}\nrefersTo={1}", Convert.ToString(n.Name), Convert.ToString(n.RefersTo)));
        }
        if (call.Action == "delete")
        {
            if (call.Preview) return OfficeToolExecutionResult.Preview("would delete name=" + name);
            wb.Names.Item(name).Delete();
            return OfficeToolExecutionResult.Ok("nameDeleted=" + name);
        }
        if (call.Action == "update")
        {
            var refersTo = call.RequireString("refersTo");
            // Prepends "=" when it is absent, so "Sheet1!$A$1" becomes "=Sheet1!$A$1".
            var normalized = refersTo.StartsWith("=") ? refersTo : "=" + refersTo;
            if (call.Preview) return OfficeToolExecutionResult.Preview("would update name=" + name + " refersTo=" + normalized);
            wb.Names.Item(name).RefersTo = normalized;
            return OfficeToolExecutionResult.Ok("nameUpdated=" + name + " refersTo=" + normalized);
        }

        // Create reads its target from address rather than refersTo, with the same "=" prefix
        // rule.
        var address = call.RequireString("address");
        var normalizedAddress = address.StartsWith("=") ? address : "=" + address;
        if (call.Preview) return OfficeToolExecutionResult.Preview("would create name=" + name + " refersTo=" + normalizedAddress);
        wb.Names.Add(Name: name, RefersTo: normalizedAddress);
        return OfficeToolExecutionResult.Ok("nameCreated=" + name + " refersTo=" + normalizedAddress);
    }
}
