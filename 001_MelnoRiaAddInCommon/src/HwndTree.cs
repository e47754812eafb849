using System;
using System.Runtime.InteropServices;

namespace MelnoRia.AddIn.Common
{
    /// <summary>
    /// HWND 生存チェックと親子関係（祖先／自身判定）の共通ヘルパー。
    /// 純粋な参照のみ・副作用なし。
    /// </summary>
    internal static class HwndTree
    {
        /// <summary>
        /// HWND が現存するかを返す。
        /// 0 を渡された場合は false（本メソッドは throw しない）。
        /// </summary>
        public static bool IsWindow(nint hwnd)
        {
            if (hwnd == IntPtr.Zero) return false;
            return Native.IsWindow(hwnd);
        }

        /// <summary>
        /// <paramref name="hwnd"/> が <paramref name="ancestor"/> 自身か、
        /// GetParent を辿って <paramref name="ancestor"/> に届くなら true。
        /// 0（無所属）／親なしに達した時点で false。
        /// </summary>
        public static bool IsSelfOrAncestor(nint ancestor, nint hwnd)
        {
            // Zero is never treated as a match, even when both arguments are zero.
            if (ancestor == IntPtr.Zero || hwnd == IntPtr.Zero) return false;

            nint cur = hwnd;
            // 万一の循環参照に備えて最大段数で打ち切る
            for (int i = 0; i < 32; i++)
            {
                // The check runs before the first GetParent, so hwnd equal to ancestor returns
                // true at depth zero.
                if (cur == ancestor) return true;

                nint parent = Native.GetParent(cur);
                // GetParent also returns the owner of a top-level popup, so owned dialogs count as
                // descendants. A result equal to cur is treated as the end so a self-reference
                // cannot loop.
                if (parent == IntPtr.Zero || parent == cur) return false;
                cur = parent;
            }
            // Reaching the 32-step cap gives false rather than true.
            return false;
        }

        /// <summary>user32 ネイティブ呼び出し。</summary>
        private static class Native
        {
            [DllImport("user32.dll")] public static extern bool IsWindow(nint hWnd);
            [DllImport("user32.dll")] public static extern nint GetParent(nint hWnd);
        }
    }
}
