/*
 * String extension helpers plus shared date format patterns. They split camel case into words,
 * keep only a narrow set of characters, strip a URL to host and path, mask a password and shorten
 * long text.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Alsano.CommonUtils.Misc
{
    public static class StringUtils
    {
        public const string DATETIME_YYYY_MM = "yyyy-MM";
        public const string DATETIME_YYYY_MM_DD = "yyyy-MM-dd";
        public const string DATETIME_YYYY_MM_DD_HH_MM_SS = "yyyy-MM-dd HH:mm:ss";
        public const string DATETIME_YYYY_MM_DD_HH_MM_SS_FFF = "yyyy-MM-dd HH:mm:ss.fff";
        /// <summary>
        /// The first pass splits after a non-lowercase character that comes before a capital
        /// followed by lowercase letters. The second pass splits between a lowercase letter and a
        /// non-lowercase one. "XMLParserTest" becomes "XML ParserTest" after the first pass and
        /// "XML Parser Test" after the second.
        /// </summary>
        public static string CamelCaseToWords(this string str)
        {
            return Regex.Replace(Regex.Replace(str, "(\\P{Ll})(\\P{Ll}\\p{Ll})", "$1 $2"), "(\\p{Ll})(\\P{Ll})", "$1 $2");
        }

        /// <summary>
        /// Keeps only ASCII letters, digits, '.' and '_', so "a-b c.txt" becomes "abc.txt". A null
        /// string throws in the loop.
        /// </summary>
        public static string RemoveSpecialCharacters(this string str)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in str)
            {
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '.' || c == '_')
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        public static string GetCleanUrl(this string str)
        {
            if (str == null)
            {
                return null;
            }

            str = str.ToLower();
            str = str.Replace("http://", "");
            str = str.Replace("https://", "");
            if (str.EndsWith("/"))
                str = str.Remove(str.Length - 1);

            return str;
        }

        public static string MaskPassword(this string str, string password)
        {
            if (string.IsNullOrEmpty(str) || string.IsNullOrEmpty(password))
                return str;
            // Every occurrence becomes exactly ten asterisks, so the output does not show the
            // password's length.
            return str.Replace(password, "**********");
        }

        public static string MaxLength(this string str, int maxLength)
        {
            if (string.IsNullOrEmpty(str) || maxLength <= 0 || str.Length <= maxLength)
                return str;
            // Shorter strings have already returned, so Math.Min here is always maxLength.
            // "abcdefghij" with maxLength 4 gives "abcd ... (4 out of max 10)".
            return $"{str.Substring(0, Math.Min(maxLength,str.Length))} ... ({maxLength} out of max {str.Length})";
        }
    }
}
