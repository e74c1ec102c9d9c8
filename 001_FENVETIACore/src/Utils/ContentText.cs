using System;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace FENVETIA.Core.Utils
{
    /// <summary>
    /// Чистий текст із вмісту буфера обміну: HTML (зокрема CF_HTML у UTF-8, де офсети
    /// фрагмента байтові) і RTF-код, що потрапив у текст.
    /// </summary>
    public static class ContentText
    {
        private const RegexOptions IC = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        /// <summary>Таймаут регулярних виразів (захист від ReDoS).</summary>
        private static readonly TimeSpan Limit = TimeSpan.FromSeconds(2);

        public static string FromHtml(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return "";
            string raw = Encoding.UTF8.GetString(bytes);
            string region = CopiedRegion(raw, bytes);
            // When CopiedRegion returned raw itself, the fallback below would parse the same text
            // twice, so the reference check skips it.
            string txt = MarkupToText(region);
            // Якщо фрагмент дав порожній текст — беремо весь документ.
            if (txt.Length == 0 && !ReferenceEquals(region, raw)) txt = MarkupToText(raw);
            return txt;
        }

        /// <summary>
        /// Null becomes empty and yields "". Re-encoding as UTF-8 keeps header offsets valid as
        /// byte counts.
        /// </summary>
        public static string FromHtml(string html)
            => FromHtml(Encoding.UTF8.GetBytes(html ?? ""));

        /// <summary>
        /// Нормалізація тексту: RTF-код → текст → прибирається заголовок CF_HTML →
        /// особливі пробіли (NBSP, &#92;u2007, &#92;u202F) → звичайні, BOM і zero-width видаляються →
        /// переноси &#92;r&#92;n/&#92;r → &#92;n → пробіли в рядках схлопуються, порожні рядки на початку
        /// і повторні прибираються, краї обрізаються.
        /// </summary>
        public static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var s = text;
            // Якщо в тексті є RTF-код — перетворюємо цю частину на текст.
            int ri = s.IndexOf("{\\rtf", StringComparison.Ordinal);
            // Everything from "{\rtf" onward is treated as RTF. Text before it is kept on its own
            // line.
            if (ri >= 0) s = s.Substring(0, ri) + "\n" + RtfSourceToText(s.Substring(ri));
            s = RemoveClipboardHeaders(s);
            s = s.Replace('\u00A0', ' ')   // NBSP
                 .Replace('\u2007', ' ')  // figure space
                 .Replace('\u202F', ' ') // narrow NBSP
                 .Replace("\uFEFF", "")  // BOM
                 .Replace("\u200B", "").Replace("\u200C", "").Replace("\u200D", ""); // zero-width
            var builder = new StringBuilder(s.Length);
            int blanks = 0;
            foreach (var raw in s.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                var line = Regex.Replace(raw, @"[ \t\f\v]+", " ").Trim();
                if (line.Length == 0)
                {
                    // Keeps at most one blank line between paragraphs and none at the start:
                    // "a\n\n\nb" becomes "a\n\nb".
                    if (++blanks > 1) continue;
                    if (builder.Length == 0) continue;
                }
                else blanks = 0;
                builder.Append(line).Append('\n');
            }
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Rich Text Format → сирий текст: &#92;par/&#92;line → &#92;n,
        /// &#92;tab → пробіл, &#92;'hh і &#92;uN → символи за кодом,
        /// інші керуючі слова і службові групи (fonttbl/colortbl/stylesheet/
        /// info/pict…) видаляються.
        /// </summary>
        public static string RtfSourceToText(string rtf)
        {
            if (string.IsNullOrEmpty(rtf)) return "";
            string s = rtf;
            // Екрановані «\\», «\{», «\}» спершу замінюємо маркерами, щоб їх не зачепили наступні заміни.
            s = s.Replace(@"\\", "\x01").Replace(@"\{", "\x02").Replace(@"\}", "\x03");
            // 1) Видаляємо службові групи; кілька проходів — для вкладених груп.
            for (int pass = 0; pass < 6; pass++)
                s = Regex.Replace(s, @"\{\\(\*|fonttbl|colortbl|stylesheet|info|pict|listtable|listoverridetable|themedata|datastore|header|footer|headerl|headerr|headerf|footerl|footerr|footerf|object|latentstyles|rsidtbl|generator|xmlnstbl|mmathPr)[^{}]*(\{[^{}]*\}[^{}]*)*\}", "", IC, Limit);
            // 2) Керуючі слова-переноси і абзаци
            s = Regex.Replace(s, @"\\(par|line|sect|page|row)\b ?", "\n", IC, Limit);
            s = Regex.Replace(s, @"\\(tab|cell)\b ?", " ", IC, Limit);
            s = Regex.Replace(s, @"\\u(-?\d+) ?(?:\\'[0-9a-fA-F]{2}|\?)?", m =>
            {
                int code = int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                if (code < 0) code += 65536;
                return ((char)code).ToString();
            }, RegexOptions.None, Limit);
            // The byte value becomes the char directly, so \'e9 yields U+00E9 whatever code page
            // the RTF declares.
            s = Regex.Replace(s, @"\\'([0-9a-fA-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString(), RegexOptions.None, Limit);
            // 3) Інші керуючі слова і символи, що лишилися, та фігурні дужки
            s = Regex.Replace(s, @"\\[a-zA-Z]+-?\d* ?", "", RegexOptions.None, Limit);
            // Control symbols such as \~ or \- are dropped here. This must come after the \'hh
            // step, which would otherwise be cut down to bare hex digits.
            s = Regex.Replace(s, @"\\[^a-zA-Z]", "", RegexOptions.None, Limit);
            s = s.Replace("{", "").Replace("}", "");
            // Escaped backslashes and braces masked earlier are restored only now, after all brace
            // and backslash removal.
            return s.Replace("\x01", @"\").Replace("\x02", "{").Replace("\x03", "}");
        }

        /// <summary>
        /// Дістати скопійовану частину HTML: <c>&lt;!--StartFragment--&gt;…&lt;!--EndFragment--&gt;</c>,
        /// офсети з заголовка CF_HTML, <c>&lt;body&gt;</c>, інакше від першого <c>&lt;</c>.
        /// </summary>
        private static string CopiedRegion(string raw, byte[] bytes)
        {
            // 1) Маркери «<!--StartFragment-->…<!--EndFragment-->» у самому HTML.
            int s1 = raw.IndexOf("<!--StartFragment", StringComparison.OrdinalIgnoreCase);
            if (s1 >= 0)
            {
                int gt = raw.IndexOf("-->", s1, StringComparison.Ordinal);
                int e1 = raw.IndexOf("<!--EndFragment", StringComparison.OrdinalIgnoreCase);
                if (gt > 0 && e1 > gt) return raw.Substring(gt + 3, e1 - gt - 3);
            }

            // 2) Офсети з заголовка CF_HTML — байтові (UTF-8), тому ріжемо байти, а не рядок.
            if (raw.StartsWith("Version:", StringComparison.OrdinalIgnoreCase))
            {
                int a = HeaderNumber(raw, "StartFragment"), b = HeaderNumber(raw, "EndFragment");
                // CF_HTML offsets count UTF-8 bytes, so slicing the decoded string would drift:
                // "é" is two bytes but one char. The guards keep the slice inside the buffer.
                if (a > 0 && b > a && b <= bytes.Length) return Encoding.UTF8.GetString(bytes, a, b - a);
            }

            // 3) <body>…
            var body = Regex.Match(raw, @"<body\b[^>]*>([\s\S]*?)(</body\s*>|$)", IC, Limit);
            if (body.Success) return body.Groups[1].Value;
            // 4) Від першого <
            int first = raw.IndexOf('<');
            // When '<' is at index 0 or absent, raw itself is returned. FromHtml relies on that
            // reference.
            return first > 0 ? raw.Substring(first) : raw;
        }

        /// <summary>Число з заголовка CF_HTML ("StartFragment:0000123"); -1, якщо немає або битий.</summary>
        private static int HeaderNumber(string raw, string key)
        {
            // Only the first 600 characters are searched, so "StartFragment:" in later body text
            // is not read as a header.
            string head = raw.Length > 600 ? raw.Substring(0, 600) : raw;
            // In Multiline mode \s*$ also absorbs the \r of CRLF header lines. A missing value or
            // one beyond int range gives -1.
            var m = Regex.Match(head, @"^" + key + @":\s*(\d+)\s*$", IC | RegexOptions.Multiline, Limit);
            return m.Success && int.TryParse(m.Groups[1].Value, out int v) ? v : -1;
        }

        private static string MarkupToText(string html)
        {
            if (string.IsNullOrEmpty(html)) return "";
            string s = html;
            s = Regex.Replace(s, "<!--[\\s\\S]*?-->", " ", RegexOptions.None, Limit);   // коментарі (разом з маркерами фрагмента)
            s = Regex.Replace(s, @"<!\[[^\]]*\]>", " ", RegexOptions.None, Limit);
            s = Regex.Replace(s, @"<!DOCTYPE[^>]*>", " ", IC, Limit);
            // Видаляємо службові теги разом із вмістом (стилі, скрипти, форми тощо).
            s = Regex.Replace(s, @"<(head|style|script|title|xml|noscript|template|svg|object|iframe|canvas|button|select)\b[\s\S]*?</\1\s*>", " ", IC, Limit);
            // Спершу без header/footer/nav/aside; якщо нічого не лишилося — з ними.
            string core = TagsToText(Regex.Replace(s, @"<(header|footer|nav|aside)\b[\s\S]*?</\1\s*>", " ", IC, Limit));
            if (core.Length == 0) core = TagsToText(s);
            return core;
        }

        private static string TagsToText(string s)
        {
            // Блокові теги → переноси рядків до видалення тегів
            s = Regex.Replace(s, @"<br\s*/?>|</(p|div|h[1-6]|li|tr|blockquote|pre|section|article|header|footer|table|ul|ol|dt|dd|figcaption|caption)\s*>|<(p|div|h[1-6]|li|tr|table|ul|ol)\b[^>]*>", "\n", IC, Limit);
            s = Regex.Replace(s, @"</t[dh]\s*>", " ", IC, Limit);   // клітинки таблиці в рядку через пробіл
            // Решта тегів → пробіл.
            s = Regex.Replace(s, @"<[^>]*>", " ", RegexOptions.None, Limit);
            // Entities are decoded only after tags are gone, so text like &lt;b&gt; survives as
            // "<b>" instead of being stripped as a tag.
            s = WebUtility.HtmlDecode(s);
            return Clean(s);
        }

        /// <summary>
        /// Прибирає технічний заголовок CF_HTML («Version:0.9 StartHTML:0000000105 …»),
        /// якщо він потрапив у текст.
        /// </summary>
        private static string RemoveClipboardHeaders(string s)
        {
            if (s.IndexOf("Version:", StringComparison.OrdinalIgnoreCase) < 0) return s;
            return Regex.Replace(s,
                @"Version:\s*\d+\.\d+(?:\s+(?:StartHTML|EndHTML|StartFragment|EndFragment|StartSelection|EndSelection):\s*-?\d+)+(?:\s+SourceURL:\s*\S*)?",
                "\n", IC, Limit);
        }
    }
}
