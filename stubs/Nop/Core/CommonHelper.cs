// Stands in for the nopCommerce host: Nop.Core helpers (CommonHelper, NopException, MimeTypes).
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Nop.Core;

public static partial class CommonHelper
{
    /// <summary>Cuts the string to the maximum length (with the postfix inside that length)</summary>
    public static string EnsureMaximumLength(string str, int maxLength, string postfix = null)
    {
        if (string.IsNullOrEmpty(str) || str.Length <= maxLength)
            return str;

        var pLen = postfix?.Length ?? 0;
        // Math.Max stops a postfix longer than maxLength from throwing, leaving just the postfix;
        // nopCommerce's helper throws an out-of-range error there.
        var result = str[..Math.Max(0, maxLength - pLen)];
        return string.IsNullOrEmpty(postfix) ? result : result + postfix;
    }

    public static T To<T>(object value) => (T)To(value, typeof(T));

    public static object To(object value, Type destinationType) => To(value, destinationType, CultureInfo.InvariantCulture);

    public static object To(object value, Type destinationType, CultureInfo culture)
    {
        if (value == null)
            return null;

        var sourceType = value.GetType();
        if (destinationType.IsAssignableFrom(sourceType))
            return value;

        var underlying = Nullable.GetUnderlyingType(destinationType);
        if (underlying != null)
        {
            if (value is string s && string.IsNullOrEmpty(s))
                return null;
            destinationType = underlying;
        }

        if (destinationType.IsEnum)
            return value is string name ? Enum.Parse(destinationType, name, true) : Enum.ToObject(destinationType, value);

        var destinationConverter = TypeDescriptor.GetConverter(destinationType);
        if (destinationConverter.CanConvertFrom(sourceType))
            return destinationConverter.ConvertFrom(null, culture, value);

        var sourceConverter = TypeDescriptor.GetConverter(sourceType);
        if (sourceConverter.CanConvertTo(destinationType))
            return sourceConverter.ConvertTo(null, culture, value, destinationType);

        return Convert.ChangeType(value, destinationType, culture);
    }

    /// <summary>"OrderPaid" → "Order Paid"</summary>
    public static string SplitCamelCaseWord(string str) =>
        string.IsNullOrEmpty(str) ? str : Regex.Replace(str, "(?<=[a-z0-9])([A-Z])|(?<=[A-Z])([A-Z][a-z])", " $1$2").Trim();
}

public partial class NopException : Exception
{
    public NopException() { }

    public NopException(string message) : base(message) { }

    public NopException(string messageFormat, params object[] args) : base(string.Format(messageFormat, args)) { }

    public NopException(string message, Exception innerException) : base(message, innerException) { }
}

public static partial class MimeTypes
{
    public const string TextPlain = "text/plain";
}
