using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace MelnoRia.AddIn.Common.Tools
{
	public static partial class OfficeToolExecutor
	{
		/// <summary>
		/// One key=value line per property, newline-joined; the occurrence is prefixed only when
		/// above zero.
		/// </summary>
		private static string _wordFormatBlock(dynamic range, int occurrence)
		{
			dynamic font = range.Font;
			string text = WordTargets.ReadText(range);
			// Emphasis flags compare against zero, so Word's -1 for true reads as true, and Word's
			// undefined value reads as mixed; highlight and alignment stay raw integer codes.
			List<string> lines = new List<string> {
				(occurrence > 0
					? string.Format("occurrence={0} text={1}", occurrence, _shorten(text, TextPreviewChars))
					: "text=" + _shorten(text, TextPreviewChars)),
				string.Format("style={0}", WordTargets.StyleName(range)),
				string.Format("list={0}", WordTargets.ListLabel(range)),
				string.Format("fontName={0}", Convert.ToString(font.Name)),
				string.Format("fontSize={0}", Convert.ToString(font.Size)),
				string.Format(
					"fontColor={0}",
					WordFontColor.Format(Convert.ToInt32(font.Color))),
				string.Format("bold={0}", _toggleText(font.Bold)),
				string.Format("italic={0}", _toggleText(font.Italic)),
				string.Format("underline={0}", _toggleText(font.Underline)),
				string.Format("highlight={0}", Convert.ToInt32(range.HighlightColorIndex)),
				string.Format("shading={0}", _describeShading(range))
			};
			lines.Add(string.Format("alignment={0}", Convert.ToInt32(range.ParagraphFormat.Alignment)));
			// What direct formatting the range carries that its style lacks.
			List<string> deviations = WordFormatFacts.Deviations(range);
			// A direct line is always written, even when empty, so every block carries the same
			// keys.
			lines.Add(deviations.Count > 0
				? "direct=" + string.Join(", ", deviations)
				: "direct=none (range matches its style)");
			return string.Join("\n", lines);
		}

		/// <summary>A Word toggle as True or False, or mixed for Word's undefined value (set on part of the range).</summary>
		private static string _toggleText(object value) =>
			Convert.ToInt32(value) == ComMembers.Undefined ? "mixed" : (Convert.ToInt32(value) != 0).ToString();
	}
}
