/*
 * Supplies two Word content-control helpers: a mapping from numeric control type to a short name,
 * and a lookup that resolves a control from a tool call's index or title. The lookup checks the
 * arguments against the caller-supplied count and reaches the COM object through dynamic Item
 * calls, throwing an argument exception on unusable input.
 */
using System;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// 统一的 Office 工具执行器。
    ///
    /// 由于 Word/Excel/Outlook VSTO 插件各自引用 Microsoft.Office.Interop 不同版本，
    /// COM 对象需要以 object 类型传入，内部通过动态调用访问。
    /// 这里提供参数解析、错误处理。
    /// </summary>
    public static partial class OfficeToolExecutor
    {
        // ===== 各类型 ContentControl 名 =====
        private static string _contentControlTypeName(int type)
        {
            // Unlisted values fall through to a name like type-12, so unknown types still get a
            // readable label.
            switch (type)
            {
                case 0: return "richText";
                case 1: return "text";
                case 2: return "picture";
                case 3: return "comboBox";
                case 4: return "dropdown";
                case 5: return "buildingBlock";
                case 6: return "date";
                case 7: return "group";
                case 8: return "checkbox";
                case 9: return "repeatingSection";
                default: return $"type-{type}";
            }
        }

        // ===== Word 内部查找 ContentControl =====
        // 支持两种方式:
        //   1. index 1..Count（COM ContentControls 的 Item 是按 Document 顺序的位置索引，而不是稳定 ID）
        //   2. title 匹配（大小写不敏感）
        private static object _wordRequireContentControl(dynamic controls, int count, OfficeToolCall call)
        {
            if (call.TryGetDouble("index", out var idx))
            {
                // The double is truncated toward zero, so index 2.9 selects control 2, while 0.5
                // becomes 0 and is rejected.
                var i = (int)idx;
                if (i < 1 || i > count)
                    throw new OfficeToolArgumentException($"content control index={i} out of range 1..{count}.");
                return controls.Item(i);
            }

            var title = call.GetString("title");
            if (string.IsNullOrWhiteSpace(title))
                throw new OfficeToolArgumentException("index or title is required.");

            for (int i = 1; i <= count; i++)
            {
                // A null Title compares as empty text, and when titles repeat the first match in
                // document order wins.
                if (string.Equals(Convert.ToString(controls.Item(i).Title) ?? "", title, StringComparison.OrdinalIgnoreCase))
                    return controls.Item(i);
            }
            throw new OfficeToolArgumentException($"No content control titled '{title}'.");
        }
    }
}
