/*
 * Dictionary lookups that fall back to a default when the key is absent. The typed variants pass
 * either the found value or the default, converted to a string, to ParserEx.
 */
namespace Alsano.CommonUtils.Misc;

public static class Extensions
{
    public static string? TryGet<T, S>(this Dictionary<T, S> map, T name, string? defVal = null)
    {
        S val;
        if (!map.TryGetValue(name, out val))
            return defVal;
        // A key that is present with a null value gives null, not defVal.
        return val?.ToString();
    }

    public static int TryGetInt<T, S>(this Dictionary<T, S> map, T name, int defVal = 0)
    {
        return ParserEx.ParseInt(TryGet(map, name, defVal.ToString()));
    }
        
    public static decimal TryGetDecimal<T, S>(this Dictionary<T, S> map, T name, decimal defVal = 0)
    {
        return ParserEx.ParseDecimal(TryGet(map, name, defVal.ToString()));
    }
        
    public static DateTime TryGetDateTime<T, S>(this Dictionary<T, S> map, T name, DateTime defVal = default)
    {
        return ParserEx.ParseDateTime(TryGet(map, name, defVal.ToString()));
    }
}
