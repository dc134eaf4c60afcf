// Stands in for Microsoft.JScript.GlobalObject of the .NET Framework's Microsoft.JScript assembly
// (absent from NuGet and Mono): JavaScript's global escape and unescape functions.
using System.Text;

namespace Microsoft.JScript
{
    public class GlobalObject
    {
        const string Unescaped = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789@*_+-./";

        /// <summary>JavaScript escape: the characters above stay, others below 256 become %XX, the rest %uXXXX.</summary>
        public static string escape(object @string)
        {
            string s = @string == null ? "undefined" : @string.ToString();
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (Unescaped.IndexOf(c) >= 0)
                    sb.Append(c);
                else if (c < 256)
                    sb.Append('%').Append(((int)c).ToString("X2"));
                else
                    sb.Append("%u").Append(((int)c).ToString("X4"));
            }
            return sb.ToString();
        }

        /// <summary>JavaScript unescape: %uXXXX and %XX become their character, anything else stays as it is.</summary>
        public static string unescape(object @string)
        {
            string s = @string == null ? "undefined" : @string.ToString();
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                int value;
                if (c == '%' && i + 6 <= s.Length && s[i + 1] == 'u' && TryHex(s, i + 2, 4, out value))
                {
                    sb.Append((char)value);
                    i += 5;
                }
                else if (c == '%' && i + 3 <= s.Length && TryHex(s, i + 1, 2, out value))
                {
                    sb.Append((char)value);
                    i += 2;
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        static bool TryHex(string s, int start, int count, out int value)
        {
            value = 0;
            for (int i = start; i < start + count; i++)
            {
                int d = System.Uri.IsHexDigit(s[i]) ? System.Uri.FromHex(s[i]) : -1;
                if (d < 0)
                    return false;
                value = value * 16 + d;
            }
            return true;
        }
    }
}
