/*
 * Turns a tool call's position and target into Word insertion points, and builds a readable label
 * for that place. ResolvePlace checks the normalized position first, so start or end yields one
 * document-extremity range. Otherwise a target is required. ref=whole is refused, ref=selection is
 * collapsed at the current selection, and anchored targets are resolved to ranges that are each
 * collapsed before or after. Rejected combinations throw OfficeToolArgumentException, tagged
 * PLACE_REQUIRED when the place is missing or points at the wrong thing. PlaceLabel describes the
 * place in its own order of checks: quote, then selection, then extremity, then the target
 * description.
 */
using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class WordTargets
    {
        /// <summary>
        /// Returns a list of collapsed ranges. The extremity and selection cases give exactly one
        /// element, and the anchored case gives one per resolved range.
        /// </summary>
        public static List<dynamic> ResolvePlace(dynamic doc, dynamic selection, OfficeToolCall call, string toolLabel)
        {
            var position = call.GetString("position");
            bool hasTarget = call.Target.IsPresent;
            string normalized = PlacementContract.NormalizePosition(position);

            if (normalized == "start" || normalized == "end")
            {
                // The extremity check runs before the target check, so start or end needs no
                // target at all; a whole or selection target alongside it is accepted and not
                // used.
                if (hasTarget && call.Target.Kind != "whole" && call.Target.Kind != "selection")
                {
                    throw OfficeToolArgumentException.ForRule("PLACE_REQUIRED",
                        "position=" + normalized + " is a document extremity. Drop find=/in= and use position=" + normalized + " alone (or with ref=whole), or use find= with position=before|after.");
                }
                var atExtremity = new List<dynamic>();
                atExtremity.Add(normalized == "start" ? (dynamic)_documentStart(doc) : (dynamic)_documentEnd(doc));
                return atExtremity;
            }

            if (!hasTarget)
            {
                throw OfficeToolArgumentException.ForRule("PLACE_REQUIRED",
                    "create needs a place. Use position=start|end for the document extremities, find=\"…quote…\" position=before|after for a relative insert, or ref=selection when the cursor is the intended locus.");
            }

            if (call.Target.Kind == "whole")
            {
                throw OfficeToolArgumentException.ForRule("PLACE_REQUIRED",
                    "ref=whole is mass-edit, not an insert place. Use position=start|end for document extremities, or find= with position=before|after.");
            }

            if (call.Target.Kind == "selection")
            {
                if (selection == null)
                {
                    throw new OfficeToolArgumentException("No Word selection available for this pane. Use position=start|end or find=\"…quote…\" position=before|after.");
                }
                // No position, replace and after all insert at the selection's end (0 =
                // wdCollapseEnd). Duplicate leaves the user's own selection untouched.
                if (normalized == null || normalized == "replace" || normalized == "after")
                {
                    dynamic cursor = selection.Range.Duplicate;
                    cursor.Collapse(0);
                    var afterCursor = new List<dynamic>();
                    afterCursor.Add(cursor);
                    return afterCursor;
                }
                if (normalized == "before")
                {
                    dynamic cursor = selection.Range.Duplicate;
                    cursor.Collapse(1);
                    var beforeCursor = new List<dynamic>();
                    beforeCursor.Add(cursor);
                    return beforeCursor;
                }
                // RequirePosition gets the chance to reject the value with its own message; if it
                // returns, the next line still throws, so no other position passes with
                // ref=selection.
                PlacementContract.RequirePosition(normalized, "linear", false, null);
                throw new OfficeToolArgumentException("position=" + normalized + " with ref=selection is not a linear insert relation. Use before|after, or omit position to insert at the cursor.");
            }

            // Here the raw position is checked as a linear relation. The check below also rejects
            // replace, start and end, because an insert relative to an anchor needs a side.
            string anchorPosition = PlacementContract.RequirePosition(position, "linear", false, null);
            bool posIsValid = anchorPosition == "replace"
                        || anchorPosition == "start"
                        || anchorPosition == "end";
            if (posIsValid)
            {
                throw new OfficeToolArgumentException("position=" + anchorPosition + " with find=/in= is not valid for structure insert. Use position=before|after relative to the anchor.");
            }

            // Each resolved range gets its own insertion point, so an anchor that matches three
            // places yields three points.
            var paragraphs = Resolve(doc, selection, call.Target, toolLabel, "p", "t", "find");
            // Any accepted position other than before places the point after the anchor.
            bool before = anchorPosition == "before";
            var placed = new List<dynamic>();
            foreach (var paragraph in paragraphs)
            {
                placed.Add(_collapse(paragraph, before));
            }
            return placed;
        }

        // An insertion point at the range's start (before) or at the end of its text, before its
        // trailing marks (after); the duplicate keeps the resolved range itself unchanged.
        // 1 = wdCollapseStart, 0 = wdCollapseEnd.
        private static object _collapse(dynamic range, bool before)
        {
            dynamic point = range.Duplicate;
            if (!before) WordRangeMarks.ExcludeTrailing(point);
            point.Collapse(before ? 1 : 0);
            return point;
        }

        /// <summary>
        /// A non-blank quote takes priority over the target kind and is cut to 40 characters by
        /// Shorten before being wrapped in quotes.
        /// </summary>
        public static string PlaceLabel(OfficeToolCall call, string quote)
        {
            string position = call.GetString("position");
            if (!string.IsNullOrWhiteSpace(quote))
            {
                return PlacementContract.PlaceLabel(position, "\"" + Shorten(quote, 40) + "\"");
            }
            if (call.Target.Kind == "selection")
            {
                return PlacementContract.PlaceLabel(position, "selection (cursor)");
            }
            string n = PlacementContract.NormalizePosition(position);
            // With no quote and no selection target, an extremity gives a plain label such as "end
            // of document", without calling PlacementContract.PlaceLabel.
            if (n == "start" || n == "end")
            {
                return PlacementContract.NormalizePosition(position) + " of document";
            }
            // In the fallback, the target describes itself and PlacementContract combines that
            // with the raw position.
            return PlacementContract.PlaceLabel(position, call.Target.Describe());
        }
    }
}
