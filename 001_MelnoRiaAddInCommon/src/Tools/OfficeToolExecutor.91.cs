/*
 * Handles an Outlook category tool call with two actions: "list" reads the session's master
 * category list, and "apply" writes a category string onto the Outlook item open in the given
 * surface. Apply honours preview mode before changing anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
	public static partial class OfficeToolExecutor
	{
		private static OfficeToolExecutionResult _outlookCategory(OfficeToolCall call, OfficeHostSurface surface)
		{
			call.RequireAction("list", "apply");
			call.ValidateProperties("categories");
			dynamic application = InProcessOffice.ResolveApplication("outlook");
			dynamic @namespace = application.Session;
			// Falls back to the MAPI namespace when the application exposes no session.
			if (@namespace == null)
			{
				@namespace = application.GetNamespace("MAPI");
			}
			if (call.Action == "list")
			{
				List<string> list = new List<string>();
				dynamic categories = @namespace.Categories;
				int num = (int)categories.Count;
				// Outlook collections are 1-based, so indices run from 1 to Count inclusive.
				for (int i = 1; i <= num; i++)
				{
					if (list.Count >= call.MaxResults)
					{
						break;
					}
					dynamic val = categories.Item(i);
					string text = Convert.ToString(val.Name) ?? "";
					// A color that cannot be converted is reported as 0 rather than aborting the
					// listing.
					int num2 = 0;
					try
					{
						num2 = Convert.ToInt32(val.Color);
					}
					catch
					{
					}
					list.Add($"{text} color={num2}");
				}
				return OfficeToolExecutionResult.Ok($"categories={list.Count}\n" + string.Join("\n", list));
			}
			string text2 = call.RequireString("categories");
			dynamic obj = InProcessOffice.ResolveOutlookOpenItem(InProcessOffice.ResolveApplication("outlook"), surface);
			if (obj == null)
			{
				throw new OfficeToolArgumentException("No open Outlook item to categorize (mail, appointment or task in inspector or selection).");
			}
			string text3 = InProcessOffice.OutlookItemTypeName(obj);
			if (call.Preview)
			{
				return OfficeToolExecutionResult.Preview("would set categories='" + text2 + "' on open " + text3);
			}
			// Assignment replaces the item's existing categories with the given string, and Save
			// then persists it.
			obj.Categories = text2;
			obj.Save();
			return OfficeToolExecutionResult.Ok("categoriesApplied itemType=" + text3 + " categories=" + text2);
		}
	}
}
