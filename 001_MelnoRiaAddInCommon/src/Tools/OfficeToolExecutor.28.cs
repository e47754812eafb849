/*
 * Reads a slide's speaker-notes text through late-bound COM, trying two lookups and returning an
 * empty string if both fail.
 */
using System;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static string _powerpointReadNotes(dynamic slide)
        {
            try
            {
                return Convert.ToString(slide.NotesPage.Shapes.Placeholders.Item(2).TextFrame.TextRange.Text) ?? "";
            }
            catch
            {
                try
                {
                    // If the placeholder lookup throws, this takes the second shape by position
                    // instead.
                    return Convert.ToString(slide.NotesPage.Shapes.Item(2).TextFrame.TextRange.Text) ?? "";
                }
                catch
                {
                    return "";
                }
            }
        }
    }
}
