/*
 * Lists, creates, renames and deletes the sections of a PowerPoint presentation through its
 * SectionProperties object. The action and the allowed property names are checked first. Only
 * rename and delete need a 1-based section index, which must lie within the current section count.
 * When the call is a preview, each changing action returns a description and leaves the
 * presentation untouched.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _powerpointSection(OfficeToolCall call, dynamic app, dynamic pres)
        {
            call.RequireAction("list", "create", "rename", "delete");
            call.ValidateProperties("index", "slide", "name", "newName", "withSlides");
            dynamic sections = pres.SectionProperties;
            int count = (int)sections.Count;

            if (call.Action == "list")
            {
                var lines = new List<string>();
                lines.Add($"sections={count}");
                // The "sections=" header counts toward the limit, so the output holds at most
                // MaxResults section lines. For example, with MaxResults=2 the loop adds sections
                // 1 and 2, reaching three lines, and then stops.
                for (int i = 1; i <= count && lines.Count <= call.MaxResults; i++)
                {
                    string name = Convert.ToString(sections.Name(i)) ?? "";
                    int first = (int)sections.FirstSlide(i);
                    int slides = (int)sections.SlidesCount(i);
                    lines.Add($"#{i} name={name} firstSlide={first} slides={slides}");
                }
                return OfficeToolExecutionResult.Ok(string.Join("\n", lines));
            }

            if (call.Action == "create")
            {
                string name = call.RequireString("name");
                int slide = call.RequireInt("slide");
                if (call.Preview)
                {
                    return OfficeToolExecutionResult.Preview($"would create section '{name}' before slide={slide}");
                }

                // The slide number is passed on without a range check here.
                sections.AddBeforeSlide(slide, name);
                return OfficeToolExecutionResult.Ok($"sectionCreated name={name} beforeSlide={slide}");
            }

            // The index is read only after list and create have returned, so those two actions
            // never require it.
            int index = call.RequireInt("index");
            if (index < 1 || index > count)
            {
                throw new OfficeToolArgumentException($"section index={index} out of range 1..{count}.");
            }

            if (call.Action == "rename")
            {
                string newName = call.RequireString("newName");
                if (call.Preview)
                {
                    return OfficeToolExecutionResult.Preview($"would rename section #{index} to '{newName}'");
                }
                sections.Rename(index, newName);
                return OfficeToolExecutionResult.Ok($"sectionRenamed #{index} newName={newName}");
            }

            bool deleteSlides = false;
            if (call.TryGetProperty("withSlides", out var w))
            {
                // Only a JSON true or a string that parses as true (such as "true" or "True")
                // selects deletion of slides. A number such as 1, or any other value, leaves it
                // false.
                deleteSlides = (w.ValueKind == System.Text.Json.JsonValueKind.True)
                               || (w.ValueKind == System.Text.Json.JsonValueKind.String && bool.TryParse(w.GetString(), out bool b) && b);
            }
            // The slide count is read before the delete, so both messages report how many slides
            // the section held.
            int secSlides = (int)sections.SlidesCount(index);
            if (call.Preview)
            {
                return OfficeToolExecutionResult.Preview(deleteSlides
                    ? $"would delete section #{index} and its {secSlides} slide(s)"
                    : $"would delete section #{index} (its {secSlides} slide(s) stay)");
            }
            sections.Delete(index, deleteSlides);
            return OfficeToolExecutionResult.Ok(deleteSlides
                ? $"sectionDeleted #{index} withSlides=true (removed {secSlides} slide(s))"
                : $"sectionDeleted #{index} withSlides=false "
                + $"({secSlides} slide(s) remain in the presentation)");
        }
    }
}
