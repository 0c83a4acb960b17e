/*
 * Reads amount fields that may arrive as JSON numbers, numeric strings, null or some other value,
 * giving a decimal, or null for decimal? targets when nothing usable is found. Tokens that are not
 * numbers are consumed in full, so deserialization of the rest of the object keeps going. On
 * write, decimals go out as plain JSON numbers.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.SageAccounting.Api;

/// <summary>
/// Converts any JSON value to a nullable decimal in invariant culture. Sage's API has been observed to return some amount/price fields as
/// strings rather than numbers, which would otherwise blow up deserialization of the whole response.
/// </summary>
public class SageDecimalConverter : JsonConverter
{
    /// <summary>
    /// Determines whether this converter can handle decimal / decimal? values.
    /// </summary>
    public override bool CanConvert(Type objectType)
    {
        // GetUnderlyingType returns null for non-nullable types, so t matches only for decimal?,
        // and the first comparison covers plain decimal. When the converter is applied through a
        // JsonConverter attribute, as on the entity properties, Json.NET uses it without calling
        // this method.
        var t = Nullable.GetUnderlyingType(objectType);
        return objectType == typeof(decimal) || t == typeof(decimal);
    }

    /// <summary>
    /// Reads a JSON number, numeric string, or null into decimal / decimal?.
    /// </summary>
    public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        // Chooses the fallback for unusable input: null for decimal? targets and 0 for plain
        // decimal targets.
        var isNullable = Nullable.GetUnderlyingType(objectType) == typeof(decimal);

        switch (reader.TokenType)
        {
            case JsonToken.Integer:
            case JsonToken.Float:
                // Numeric tokens convert directly with invariant culture, so 9 and 9.5 become 9m
                // and 9.5m.
                return Convert.ToDecimal(reader.Value, CultureInfo.InvariantCulture);

            case JsonToken.String:
                var text = (reader.Value as string)?.Trim();
                // Number allows a sign, thousands separators and a decimal point, and
                // AllowExponent adds scientific notation. With invariant culture, "9.0000" gives
                // 9.0000, "1,234.50" gives 1234.50 and "1e3" gives 1000.
                if (!string.IsNullOrEmpty(text) && decimal.TryParse(text,
                        NumberStyles.Number | NumberStyles.AllowExponent,
                        CultureInfo.InvariantCulture, out var parsed))
                {
                    return parsed;
                }

                // Empty, whitespace-only or unparseable text such as "N/A" falls back to the
                // default instead of throwing.
                return isNullable ? (decimal?)null : 0M;

            case JsonToken.Null:
            case JsonToken.Undefined:
                return isNullable ? (decimal?)null : 0M;

            default:
                // skip any unexpected container/boolean value
                JToken.Load(reader);
                // JToken.Load has already consumed the whole value, including nested tokens, so
                // the reader sits at its end and the next property reads correctly.
                return isNullable ? (decimal?)null : 0M;
        }
    }

    /// <summary>
    /// Writes a decimal / decimal? as a JSON number.
    /// </summary>
    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        // An unset decimal? reaches this method as null and is written as JSON null.
        if (value == null)
        {
            writer.WriteNull();
            return;
        }

        // A boxed decimal? that holds a value unboxes as decimal, so one cast covers both target
        // types.
        writer.WriteValue((decimal)value);
    }
}
