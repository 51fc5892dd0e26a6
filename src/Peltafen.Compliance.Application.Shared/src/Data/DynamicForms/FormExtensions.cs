/*
 * Extension helpers for dynamic forms: they map a configured control to the data type of its
 * value, and turn DynFormData into JSON and back. Both JSON paths build web-default options with
 * string enums and a DynFormDataJsonConverter, which does the actual reading and writing.
 * Deserializing passes the configurations so the converter can type each control, while
 * serializing needs none.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Peltafen.Compliance.Data.DynamicForms.Configuration;
using Peltafen.Compliance.Data.DynamicForms.Json;

namespace Peltafen.Compliance.Data.DynamicForms
{
    public static class FormExtensions
    {
        /// <summary>
        /// Check maps to Boolean, Date to DateTime and Numeric to Decimal or Integer, and every
        /// other type maps to NText. A null control throws.
        /// </summary>
        public static DataType DataType(this DynFormControl control)
        {
            if (control == null)
            {
                throw new ArgumentNullException(nameof(control));
            }

            if (control.Type == ControlType.Check)
            {
                return Data.DataType.Boolean;
            }

            if (control.Type == ControlType.Date)
            {
                return Data.DataType.DateTime;
            }

            if (control.Type == ControlType.Numeric)
            {
                // DecimalDigits is nullable and the lifted comparison is false for null, so null
                // or 0 gives Integer while 2 gives Decimal.
                return control.DecimalDigits > 0 ? Data.DataType.Decimal : Data.DataType.Integer;
            }

            return Data.DataType.NText;
        }

        public static DynFormData DeserializeDynFormData(this string value, params DynamicFormConfigDto[] configurations)
        {
            // Blank input and a missing or empty configuration list both throw before any parsing.
            if (String.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("'value' cannot be null or whitespace.", nameof(value));
            }

            if (configurations == null || configurations.Length == 0)
            {
                throw new ArgumentException("configurations cannot be null or an empty array.", nameof(configurations));
            }

            var serOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            serOptions.Converters.Add(new JsonStringEnumConverter());
            serOptions.Converters.Add(new DynFormDataJsonConverter(configurations));

            // A failed configuration lookup or malformed JSON surfaces as a JsonException from the
            // converter.
            var dynFormData = JsonSerializer.Deserialize<DynFormData>(value, serOptions);

            return dynFormData;
        }

        public static string Serialize(this DynFormData value)
        {
            if (value == null)
            {
                // Null yields null rather than the JSON text null.
                return null;
            }

            var serOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            serOptions.Converters.Add(new JsonStringEnumConverter());
            serOptions.Converters.Add(new DynFormDataJsonConverter());

            return JsonSerializer.Serialize(value, serOptions);
        }
    }
}
