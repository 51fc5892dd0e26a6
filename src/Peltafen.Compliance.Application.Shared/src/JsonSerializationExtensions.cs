/*
 * Converts between objects and JSON text with System.Text.Json, using web defaults (camelCase
 * names, case-insensitive property matching, numbers readable from strings) and enums written as
 * their names. Both readers swallow any parse failure and fall back to a default, and the writer
 * returns null for a null object rather than the text "null".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peltafen.Compliance
{
    public static class JsonSerializationExtensions
    {
        public static T DeserializeFromJson<T>(this string value)
        {
            if (value.IsPresent())
            {
                try
                {
                    // The options are built anew on every call, so nothing is shared between
                    // calls.
                    var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
                    options.Converters.Add(new JsonStringEnumConverter());
                    return JsonSerializer.Deserialize<T>(value, options);
                }
                catch { }
            }
            return default(T);
        }

        public static T DeserializeFromJson<T>(this string value, T defaultValue)
        {
            if (value.IsPresent())
            {
                try
                {
                    var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
                    options.Converters.Add(new JsonStringEnumConverter());
                    // Only absent input or a failure yields defaultValue; valid JSON "null"
                    // returns null for a reference T.
                    return JsonSerializer.Deserialize<T>(value, options);
                }
                catch { }
            }
            return defaultValue;
        }

        public static string SerializeToJson(this object value)
        {
            if (value != null)
            {
                var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
                options.Converters.Add(new JsonStringEnumConverter());
                return JsonSerializer.Serialize(value, options);
            }
            return null;
        }
    }
}
