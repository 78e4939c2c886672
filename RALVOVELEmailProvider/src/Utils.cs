using System.Net;
using System.Text.RegularExpressions;

namespace RALVOVELEmailProvider
{
    internal static class Utils
    {
        private static readonly Regex regexHidden = new Regex(@"<(head|style|script)[^>]*>.*?</\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly Regex regexBreak = new Regex(@"<(br|/p|/div|/tr|/h\d)[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex regexTag = new Regex(@"<[^>]*>", RegexOptions.Compiled);

        // The text of an HTML body: no head, styles, scripts or tags, a line break per line-ending tag.
        public static string StripHTML(string html)
        {
            string text = regexHidden.Replace(html, string.Empty);
            text = regexBreak.Replace(text, "\r\n");
            text = regexTag.Replace(text, string.Empty);
            return WebUtility.HtmlDecode(text).Trim();
        }
    }
}
