/*
 * Builds a list of "key=value" strings describing a dynamic Word style's name, type, font and, for
 * non-character styles, paragraph spacing and alignment.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.Web.WebView2.Core;

namespace MelnoRia.AddIn.Common.Tools {
    /// <summary>Office 工具执行器</summary>
    public static partial class OfficeToolExecutor {
        /// <summary>描述 Word 样式属性</summary>
        private static List<string> _describeStyle(dynamic style) {
            var result = new List<string>();
            result.Add($"name={Convert.ToString(style.NameLocal)}");
            // Only a Type of 2 is reported as character; every other value is reported as
            // paragraph.
            result.Add($"type={(Convert.ToInt32(style.Type) == 2 ? "character" : "paragraph")}");
            result.Add($"fontName={Convert.ToString(style.Font.Name)}");
            result.Add($"fontSize={Convert.ToString(style.Font.Size)}");
            result.Add($"fontColor={WordFontColor.Format(Convert.ToInt32(style.Font.Color))}");
            // Each font flag is true for any nonzero value, not only for one specific constant.
            result.Add($"bold={Convert.ToInt32(style.Font.Bold) != 0}");
            result.Add($"italic={Convert.ToInt32(style.Font.Italic) != 0}");
            result.Add($"underline={Convert.ToInt32(style.Font.Underline) != 0}");

            // Any exception here is swallowed, so basedOn is simply left out when it cannot be
            // read.
            try { result.Add($"basedOn={Convert.ToString(style.BaseStyle.NameLocal)}"); } catch (Exception) { }

            // Character styles yield eight or nine entries, and other styles yield eleven or
            // twelve.
            if (Convert.ToInt32(style.Type) != 2) {
                result.Add($"alignment={_alignmentName(Convert.ToInt32(style.ParagraphFormat.Alignment))}");
                result.Add($"spaceBefore={Convert.ToString(style.ParagraphFormat.SpaceBefore)}");
                result.Add($"spaceAfter={Convert.ToString(style.ParagraphFormat.SpaceAfter)}");
            }

            return result;
        }
    }
}
