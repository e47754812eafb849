using System;
using System.Net;
using System.Text.RegularExpressions;

namespace MelnoRia.AddIn.Common.Outlook
{
    /// <summary>
    /// The HTML body of an Outlook mail seen as two parts: the compose part the user (or the
    /// chat) writes, and the quoted original below it that Reply/ReplyAll/Forward generated.
    /// Writes touch the compose part and keep the quote.
    /// </summary>
    internal static class HtmlMail
    {
        // Where Outlook's quoted original begins: the reply/forward header block (desktop: a div
        // with the grey top border; OWA/new Outlook: divRplyFwdMsg, appendonsend, the hr before
        // it) or a plain-text "Original Message" line. The earliest one wins.
        private static readonly Regex QuoteStart = new Regex(
            @"<div\b[^>]*\bid\s*=\s*[""']?(?:appendonsend|divRplyFwdMsg)\b"
            + @"|<div\b[^>]*border-top:\s*solid\s+#(?:E1E1E1|B5C4DF)"
            + @"|<hr\b[^>]*tabindex\s*=\s*[""']?-1"
            + @"|-----\s*Original Message\s*-----",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex BodyOpen = new Regex(@"<body\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex BodyClose = new Regex(@"</body\s*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex AnyTag = new Regex(@"</?[a-z][a-z0-9]*\b[^<>]*>|&(?:nbsp|amp|lt|gt|quot|#\d+);",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Splits the inside of the body into the compose part and the quote (from the first quote
        /// marker to the body's end). Without a marker everything is compose and the quote is "".
        /// </summary>
        public static (string Compose, string Quote) SplitComposeAndQuote(string html)
        {
            html = html ?? "";
            var (start, end) = _bodyBounds(html);
            int quote = _quoteStart(html, start, end);
            if (quote < 0) return (html.Substring(start, end - start), "");
            return (html.Substring(start, quote - start), html.Substring(quote, end - quote));
        }

        /// <summary>
        /// A whole HTMLBody from the chat's text: a full HTML document stays as it is, an HTML
        /// fragment or plain text is put into html/body.
        /// </summary>
        public static string ToHtmlBody(string body)
        {
            body = body ?? "";
            if (BodyOpen.IsMatch(body)) return body;
            return "<html><body>" + _fragment(body) + "</body></html>";
        }

        /// <summary>Replaces the compose part and keeps the quote (and the head's styles).</summary>
        public static string ReplaceComposeInHtmlBody(string bodyHtml, string currentHtml)
        {
            if (string.IsNullOrWhiteSpace(currentHtml)) return ToHtmlBody(bodyHtml);
            var (start, end) = _bodyBounds(currentHtml);
            int quote = _quoteStart(currentHtml, start, end);
            int composeEnd = quote < 0 ? end : quote;
            return currentHtml.Substring(0, start) + _fragment(bodyHtml) + currentHtml.Substring(composeEnd);
        }

        /// <summary>Adds the draft at the end of the compose part: above the quote, if there is one.</summary>
        public static string AppendDraftToHtmlBody(string bodyHtml, string currentHtml)
        {
            if (string.IsNullOrWhiteSpace(currentHtml)) return ToHtmlBody(bodyHtml);
            var (start, end) = _bodyBounds(currentHtml);
            int quote = _quoteStart(currentHtml, start, end);
            return currentHtml.Insert(quote < 0 ? end : quote, _fragment(bodyHtml));
        }

        /// <summary>Adds the draft at the top of the body, above what is there and above the quote.</summary>
        public static string PrependDraftToHtmlBody(string bodyHtml, string currentHtml)
        {
            if (string.IsNullOrWhiteSpace(currentHtml)) return ToHtmlBody(bodyHtml);
            return currentHtml.Insert(_bodyBounds(currentHtml).Start, _fragment(bodyHtml));
        }

        /// <summary>True when the text holds an HTML tag or entity; otherwise it is plain text.</summary>
        public static bool LooksLikeHtml(string text)
        {
            return !string.IsNullOrEmpty(text) && AnyTag.IsMatch(text);
        }

        // The inside of <body>…</body>; the whole string when it has no body tags.
        private static (int Start, int End) _bodyBounds(string html)
        {
            var open = BodyOpen.Match(html);
            int start = open.Success ? open.Index + open.Length : 0;
            var close = BodyClose.Match(html, start);
            return (start, close.Success ? close.Index : html.Length);
        }

        private static int _quoteStart(string html, int start, int end)
        {
            var match = QuoteStart.Match(html, start, end - start);
            if (!match.Success) return -1;
            if (match.Value[0] == '<') return match.Index;
            // A plain "Original Message" line is split at the tag that holds it.
            int tag = html.LastIndexOf('<', match.Index);
            return tag >= start ? tag : match.Index;
        }

        // The draft as body content: HTML as given (a full document gives its body's inside),
        // plain text encoded with its line breaks kept.
        private static string _fragment(string body)
        {
            body = body ?? "";
            if (LooksLikeHtml(body))
            {
                var (start, end) = _bodyBounds(body);
                return body.Substring(start, end - start);
            }
            return WebUtility.HtmlEncode(body).Replace("\r\n", "\n").Replace("\n", "<br>");
        }
    }
}
