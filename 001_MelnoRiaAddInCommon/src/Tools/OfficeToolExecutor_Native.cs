/*
 * Runs the Word content-control tool for an OfficeToolCall. It checks the action and property
 * names, then lists, reads, creates, deletes or updates a control in doc.ContentControls. Get,
 * delete and update locate their control through _wordRequireContentControl, using the count read
 * once at the start. Each mutating branch checks call.Preview before touching the document and
 * returns a description of the change instead. Properties that some control types may lack are
 * read inside try blocks with default values, so a single odd control does not fail the whole
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Win32Window = System.Windows.Forms.IWin32Window;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// Toolset-driven native execution: Word Content Controls.
    /// Targets a Content Control by index, list / get / create / update /
    /// delete. In preview mode, no mutation occurs.
    /// </summary>
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _wordContentControl(
            OfficeToolCall call,
            dynamic doc,
            dynamic selection)
        {
            // Action whitelist — matches the five actions promised in the catalog.
            call.RequireAction("list", "get", "create", "update", "delete");
            // Any property outside this set is rejected here, before the document is read.
            call.ValidateProperties("index", "title", "controlType", "choices", "value", "checked");

            var controls = doc.ContentControls;
            // Word collections are 1-based, so the loops below run from 1 to count inclusive.
            int count = controls.Count;

            if (call.Action == "list")
            {
                var lines = new List<string>
                {
                    $"contentControls={count}"
                };
                // The header line counts toward lines, so at most MaxResults controls are listed.
                // With MaxResults=2, controls #1 and #2 are added and the check 3 <= 2 then stops
                // the loop.
                for (int i = 1; i <= count && lines.Count <= call.MaxResults; i++)
                {
                    dynamic ctl = controls.Item(i);
                    string t = "";
                    // A failed Title or Type read leaves the default in place, so one unreadable
                    // control still gets its line.
                    try { t = Convert.ToString(ctl.Title) ?? ""; }
                    catch { }
                    int wctype = 0;
                    try { wctype = Convert.ToInt32(ctl.Type); }
                    catch { }
                    // A type that could not be read is passed as 0, the same number used for
                    // richText in create.
                    lines.Add($"#{i} title={t} type={_contentControlTypeName(wctype)}");
                }
                return OfficeToolExecutionResult.Ok(string.Join("\n", lines));
            }

            if (call.Action == "get")
            {
                dynamic ctl = _wordRequireContentControl(controls, count, call);
                // Unlike the other reads here, Title is not guarded, so a failure on it propagates
                // to the caller.
                string t = Convert.ToString(ctl.Title) ?? "";
                string b = "";
                // The body text is passed through _shorten with a limit of 500 before it is
                // returned.
                try { b = Convert.ToString(ctl.Range.Text) ?? ""; } catch { }

                int tp = 0;
                try { tp = Convert.ToInt32(ctl.Type); } catch { }
                bool chk = false;
                // Checked is read for every control type, and it falls back to false where the
                // property cannot be read.
                try { chk = Convert.ToBoolean(ctl.Checked); } catch { }

                return OfficeToolExecutionResult.Ok(
                    $"title={t}\n" +
                    $"type={_contentControlTypeName(tp)}\n" +
                    $"value={_shorten(b, 500)}\n" +
                    $"checked={chk}");
            }

            if (call.Action == "create")
            {
                string t = call.RequireString("title");
                // Only these four names are accepted for controlType; "dropdown" is the only one
                // that leads to the choices branch below.
                string ctype = call.GetEnum(
                    "controlType",
                    "dropdown",
                    "dropdown", "richText", "date", "checkbox");

                // Any type other than richText, date or checkbox maps to 4, Word's drop-down list
                // (3 is the combo box, which takes free text).
                int controlType = ctype == "richText" ? 0
                               : ctype == "date" ? 6
                               : ctype == "checkbox" ? 8
                               : 4;

                if (ctype == "dropdown")
                {
                    var choices = call.GetStringList("choices");
                    // Choices are checked before the preview return, so even a preview fails when
                    // the list is empty.
                    if (choices.Count == 0)
                    {
                        throw new OfficeToolArgumentException(
                            "choices= is required for controlType=dropdown.");
                    }
                    if (call.Preview)
                    {
                        return OfficeToolExecutionResult.Preview(
                            $"would create dropdown content control title={t} " +
                            $"choices={choices.Count}");
                    }
                    // With no selection, the control wraps doc.Content, the whole document body,
                    // instead of the current selection range.
                    dynamic range = selection == null ? doc.Content : selection.Range;
                    dynamic cc = controls.Add(controlType, range);
                    cc.Title = t;
                    foreach (var entry in choices)
                    {
                        // Each choice is added with the same string as both its display text and
                        // its value.
                        cc.DropdownListEntries.Add(entry, entry);
                    }
                    return OfficeToolExecutionResult.Ok(
                        $"contentControlCreated title={t} type={ctype}");
                }

                // richText, date and checkbox reach this point and get only a title, with no list
                // entries.
                if (call.Preview)
                {
                    return OfficeToolExecutionResult.Preview(
                        $"would create {ctype} content control title={t}");
                }
                dynamic r2 = selection == null ? doc.Content : selection.Range;
                dynamic cc2 = controls.Add(controlType, r2);
                cc2.Title = t;
                return OfficeToolExecutionResult.Ok(
                    $"contentControlCreated title={t} type={ctype}");
            }

            if (call.Action == "delete")
            {
                dynamic ctl = _wordRequireContentControl(controls, count, call);
                string t = "";
                // The title is read before the preview check, so both the preview message and the
                // result message can name the control.
                try { t = Convert.ToString(ctl.Title) ?? ""; } catch { }
                if (call.Preview)
                {
                    return OfficeToolExecutionResult.Preview(
                        $"would delete content control title={t}");
                }
                // The argument false is Word's DeleteContents flag, so only the control is removed
                // and the text it wrapped stays in the document.
                ctl.Delete(false);
                return OfficeToolExecutionResult.Ok(
                    $"contentControlDeleted title={t}");
            }

            // update
            dynamic found = _wordRequireContentControl(controls, count, call);

            bool boolValue;
            // When checked is supplied, this branch returns on its own, so any value property in
            // the same call is ignored.
            if (call.TryGetBool("checked", out boolValue))
            {
                if (call.Preview)
                {
                    return OfficeToolExecutionResult.Preview(
                        $"would set content control checked={boolValue}");
                }
                try
                {
                    found.Checked = boolValue;
                }
                catch (Exception ex)
                {
                    // Word's error message is wrapped in an argument error, so the caller sees a
                    // tool-level failure.
                    throw new OfficeToolArgumentException(
                        "Cannot set checked (not a checkbox?): " + ex.Message);
                }
                return OfficeToolExecutionResult.Ok(
                    $"contentControlUpdated checked={boolValue}");
            }

            // Without checked, value becomes mandatory, and a missing value fails here before any
            // preview is given.
            string value = call.RequireString("value");
            if (call.Preview)
            {
                return OfficeToolExecutionResult.Preview(
                    "would set content control value=" + value);
            }
            // Try setting Range.Text; fall back to selecting the matching dropdown entry
            try
            {
                // Plain text and rich text controls accept this assignment directly; other types
                // may throw, which leads to the fallback below.
                found.Range.Text = value;
            }
            catch
            {
                try
                {
                    // This runs only when setting the range text threw; entries are numbered, so
                    // the one whose text is the value is looked up, and none becomes an argument error.
                    dynamic entries = found.DropdownListEntries;
                    // Matching starts at the first entry and compares the display text exactly.
                    int entry = 1;
                    while (Convert.ToString(entries.Item(entry).Text) != value) entry++;
                    // Selecting the entry makes it the chosen item of the drop-down.
                    entries.Item(entry).Select();
                }
                catch (Exception ex)
                {
                    throw new OfficeToolArgumentException(
                        "Cannot set content control value: " + ex.Message);
                }
            }
            return OfficeToolExecutionResult.Ok(
                "contentControlUpdated value=" + value);
        }
    }
}
