/*
 * Reads a Word document's paragraphs over late-bound COM into records of text, outline level,
 * style, bold and list flags. Paragraphs that the revision map covers are left out and counted in
 * hiddenParas.
 */
using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    internal static partial class OfficeDigests
    {
        private static List<WordStructure.WordParagraph> _readWordParagraphs(dynamic doc, int paragraphCount, WordRevisionMap map, out int hiddenParas)
        {
            var paras = new List<WordStructure.WordParagraph>();
            hiddenParas = 0;
            // Word's Paragraphs collection is indexed from 1, and any index that fails to fetch is
            // skipped.
            for (int pi = 1; pi <= paragraphCount; pi++)
            {
                dynamic p;
                try { p = doc.Paragraphs.Item(pi); } catch { continue; }
                if (map.Covers(p.Range)) { hiddenParas++; continue; }
                // Past the ScanParagraphs cap, the loop still runs so that hidden paragraphs keep
                // being counted.
                if (paras.Count >= ScanParagraphs) continue;
                // Each property is read in its own try, so a failed read keeps that field's
                // default instead of dropping the paragraph.
                string text; int outline = 10; string style = "?"; bool bold = false; bool isList = false;
                try { text = WordTargets.Normalize(WordTargets.ReadText(p.Range)); } catch { text = ""; }
                try { outline = (int)p.OutlineLevel; } catch { }
                try { style = Convert.ToString(p.Range.Style.NameLocal) ?? "Normal"; } catch { }
                // Word reports true as -1, so a range with mixed bold counts as not bold.
                try { bold = (int)p.Range.Bold == -1; } catch { }
                try { isList = (int)p.Range.ListFormat.ListType != 0; } catch { }
                paras.Add(new WordStructure.WordParagraph(text, outline, style, bold, isList));
            }
            return paras;
        }
    }
}
