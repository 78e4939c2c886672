using System;
using System.Text;
using System.Text.RegularExpressions;

namespace RALVOVELEmailProvider
{
    // Content transfer encodings of RFC 2045.
    internal static class TransferEncoder
    {
        private static readonly Regex regexLinefeed = new Regex(@"\r\n|\r|\n", RegexOptions.Compiled);

        // Every line break becomes CRLF, as mail requires.
        public static string NormalizeLinefeeds(string text)
        {
            return regexLinefeed.Replace(text, "\r\n");
        }

        // Base64 in lines of 76 characters.
        public static string ToBase64(byte[] data)
        {
            return Convert.ToBase64String(data, Base64FormattingOptions.InsertLineBreaks);
        }

        // Quoted-printable in lines of at most 76 characters; CRLF stays a line break unless encodeLineBreaks.
        public static string ToQuotedPrintable(byte[] data, bool encodeLineBreaks)
        {
            StringBuilder result = new StringBuilder();
            int column = 0;
            for (int i = 0; i < data.Length; i++)
            {
                byte b = data[i];
                if (!encodeLineBreaks && b == '\r' && i + 1 < data.Length && data[i + 1] == '\n')
                {
                    result.Append("\r\n");
                    column = 0;
                    i++;
                    continue;
                }
                // A space or tab at the end of a line must be encoded.
                bool lineEnd = i + 1 == data.Length || data[i + 1] == '\r';
                string piece = (b > 32 && b < 127 && b != '=') || ((b == ' ' || b == '\t') && !lineEnd) ? ((char)b).ToString() : "=" + b.ToString("X2");
                if (column + piece.Length > 75)
                {
                    result.Append("=\r\n");
                    column = 0;
                }
                result.Append(piece);
                column += piece.Length;
            }
            return result.ToString();
        }
    }
}
