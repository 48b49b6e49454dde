using System.ComponentModel;

namespace Alsano.CommonUtils.Misc;

public static class EnumUtils
{
    /// <summary>
    /// Returns the member's first [Description], or its name if it has none. Values with no
    /// matching field, such as combined flags, also give their name.
    /// </summary>
    public static string GetDescriptionAttr<T>(T source)
    {
        var fi = source.GetType().GetField(source.ToString());

        var attributes = (DescriptionAttribute[])fi?.GetCustomAttributes(typeof(DescriptionAttribute), false);
        return attributes is { Length: > 0 } ? attributes[0].Description : source.ToString();
    }
}
