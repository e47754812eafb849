using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelnoRia.AddIn.Common.Tools
{
    /// <summary>
    /// PowerPoint/Excel/Word-ToolExecutor 공용 헬퍼.
    /// 어느 Add-in에서든 이 클래스를 참조해 동일한 도구 실행 로직 사용.
    /// </summary>
    public static partial class OfficeToolExecutor
    {
        #region ── PowerPoint ────────────────────────────────────────

        /// <summary>
        /// Body 도형의 TextRange 목록 서식 초기화.
        /// 각 단락의 글머리 기호를 끄고 들여쓰기를 0으로 설정.
        /// </summary>
        private static void _powerpointFlushBodyListStyle(dynamic textRange)
        {
            int paraCount = 1;
            // If Count cannot be read, the whole range is treated as one paragraph; a count of 0
            // skips the loop.
            try { paraCount = (int)textRange.Paragraphs.Count; } catch { paraCount = 1; }

            // 첫 단락부터 순서대로 0으로 초기화
            for (int pi = 1; pi <= paraCount; pi++)
            {
                // With one paragraph the whole range is formatted directly instead of through
                // Paragraphs(1).
                dynamic p = paraCount == 1 ? textRange : textRange.Paragraphs(pi);

                // Each setting has its own try, so one refusal does not stop the rest.
                try
                {
                    p.ParagraphFormat.Bullet.Type = 0;
                }
                catch { /* 설정 불가 케이스 자동 skip */ }

                try { p.ParagraphFormat.Bullet.Visible = 0; }
                catch { }

                try { p.ParagraphFormat.FirstLineIndent = 0f; }
                catch { }

                try { p.ParagraphFormat.LeftIndent = 0f; }
                catch { }
            }
        }


        #endregion

    }
}
