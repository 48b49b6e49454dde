/*
 * Turns strings into numbers or dates without throwing. Each method runs the type's TryParse with
 * the current culture and returns the parsed value. When parsing fails, including on null, it
 * returns the type's default: 0 or DateTime.MinValue.
 */
using System;

namespace Alsano.CommonUtils.Misc
{
    public static class ParserEx
    {
        public static int ParseInt(string value)
        {
            try
            {
                var result = 0;
                // On failure TryParse sets result to 0, so "abc" or null returns 0 and is
                // indistinguishable from a real "0".
                int.TryParse(value, out result);
                return result;
            }
            catch { }
            return 0;
        }
        public static decimal ParseDecimal(string value)
        {
            try
            {
                decimal result = 0;
                decimal.TryParse(value, out result);
                return result;
            }
            catch { }
            return 0;
        }
        public static double ParseDouble(string value)
        {
            try
            {
                double result = 0;
                double.TryParse(value, out result);
                return result;
            }
            catch { }
            return 0;
        }
        public static DateTime ParseDateTime(string value)
        {
            try
            {
                DateTime result;
                DateTime.TryParse(value, out result);
                return result;
            }
            catch { }
            return default(DateTime);
        }
    }
}
