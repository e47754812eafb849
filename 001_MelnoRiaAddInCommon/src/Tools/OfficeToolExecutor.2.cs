/*
 * Runs a batch of Word tool calls against one document and reports every item's outcome in one
 * text result. Each call's range start and target-validation error are gathered first. Calls are
 * then dispatched in an order that depends on whether any content edits are present, and a failing
 * item is recorded while the batch carries on.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.XPath;
using Microsoft.CSharp.RuntimeBinder;

namespace MelnoRia.AddIn.Common.Tools
{
	public static partial class OfficeToolExecutor
	{
		private static OfficeToolExecutionResult _executeWordOperationsSet(List<OfficeToolCall> items, dynamic doc, dynamic selection)
		{
			// Starts and target errors are all taken before any item runs, so they reflect the
			// unedited document.
			// The probe gives an item whose target does not resolve a start past every real one
			// instead of throwing, so its error is reported for that item alone.
			var probe = new RangeStartProbe { doc = doc, selection = selection };
			var resolved = items.Select((c, i) => new { Call = c, I = i, Start = probe.Probe(c, i).Start, Err = WordObjectModelExecutor.ApplyValidatedTarget(doc, selection, c) })
				.ToList();
			// With any content create, update or delete, items run from the highest start down, so
			// later parts of the document are edited before earlier ones. Ties run in reverse list
			// order: starts 10, 50, 50 at indices 0, 1, 2 run as 2, 1, 0. Otherwise list order is
			// kept.
			var order = items.Any(c => c.Resource == "content" && (c.Action == "update" || c.Action == "delete" || c.Action == "create"))
				? resolved.OrderByDescending(x => x.Start).ThenByDescending(x => x.I).ToList()
				: resolved.OrderBy(x => x.I).ToList();
			var results = new List<string>();
			int ok = 0, bad = 0;
			foreach (var r in order)
			{
				// Items without a target are labelled by their action name.
				string label = r.Call.Target.IsPresent ? r.Call.Target.Describe() : r.Call.Action;
				if (r.Err != null)
				{
					bad++;
					results.Add($"item FAILED {label}: {r.Err}");
					continue;
				}
				try
				{
					dynamic res = _dispatchWord(r.Call, doc, selection);
					if (res.Success)
					{
						ok++;
						results.Add($"item {label}\n{res.Data}");
					}
					else
					{
						bad++;
						results.Add($"item FAILED {label}: {res.Error}");
					}
				}
				catch (Exception ex)
				{
					// An exception from dispatch is counted as that item's failure, so the
					// remaining items still run.
					bad++;
					results.Add($"item FAILED {label}: {ex.Message}");
				}
			}
			string outcome = $"operationsSet items={items.Count} applied={ok} failed={bad}\n" + string.Join("\n", results);
			// The set fails only when no item applied, and an empty list also yields Fail with all
			// counts zero. A partial success is Ok.
			return ok == 0 ? OfficeToolExecutionResult.Fail(outcome) : OfficeToolExecutionResult.Ok(outcome);
		}

		/// <summary>
		/// Gives the start of the first resolved range, using content ranges for the content
		/// resource and range-or-cell ranges otherwise. It returns 0 when there is no target or
		/// nothing resolves.
		/// </summary>
		private static int _firstRangeStart(OfficeToolCall call, dynamic doc, dynamic selection)
		{
			if (!call.Target.IsPresent) return 0;
			List<dynamic> r = call.Resource == "content" ? (List<dynamic>)_contentRanges(doc, selection, call, call.Target) : (List<dynamic>)_rangeOrCellRanges(doc, selection, call, call.Target);
			return r.Count == 0 ? 0 : (int)r[0].Start;
		}
	}
}
