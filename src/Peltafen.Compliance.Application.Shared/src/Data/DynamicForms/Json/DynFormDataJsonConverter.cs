/*
 * Converts DynFormData to and from JSON, using dynamic form configurations to decide how each
 * stored control value is typed. Write emits an object with entityName, version and a controls
 * object keyed by control name, and writes each value according to the control's type. Read walks
 * the same shape token by token. It records entityName and version, then on the controls property
 * picks the configuration: the only one given, or the one matching both values. It resolves each
 * key to a configured control to read its value and skips keys with no configured control. Only
 * the configuration constructor supports reading.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Peltafen.Compliance.Data.DynamicForms.Configuration;

namespace Peltafen.Compliance.Data.DynamicForms.Json
{
    public class DynFormDataJsonConverter : JsonConverter<DynFormData>
    {
        /// <summary>
        /// Null after the parameterless constructor. Read checks it and throws, so that instance
        /// can only write.
        /// </summary>
        private readonly DynamicFormConfigDto[] _dynForms;

        public DynFormDataJsonConverter()
        { }

        public DynFormDataJsonConverter(DynamicFormConfigDto[] configurations)
        {
            // Null or empty arrays are rejected up front, so a reading converter always has at
            // least one configuration.
            if (configurations == null  || configurations.Length == 0)
            {
                throw new ArgumentException("configurations cannot be null or an empty array.", nameof(configurations));
            }

            _dynForms = configurations;
        }

        /// <summary>
        /// Walks tabs, then groups, then controls in list order, and returns the first control
        /// whose Name equals controlName by ordinal comparison, or null. A name repeated across
        /// groups resolves to the earliest one.
        /// </summary>
        private DynFormControl FindControl(DynForm config, string controlName)
        {
            for (var iTab = 0; iTab < config.Tabs.Count; ++iTab)
            {
                for (var iGroup = 0; iGroup < config.Tabs[iTab].Groups.Count; ++iGroup)
                {
                    for (var iControl = 0; iControl < config.Tabs[iTab].Groups[iGroup].Controls.Count; ++iControl)
                    {
                        if (config.Tabs[iTab].Groups[iGroup].Controls[iControl].Name == controlName)
                        {
                            return config.Tabs[iTab].Groups[iGroup].Controls[iControl];
                        }
                    }
                }
            }

            return null;
        }

        public override DynFormData Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (_dynForms == null || _dynForms.Length == 0)
            {
                throw new InvalidOperationException("Uninitialized converter, use DynFormJsonConverter(Form[]) constructor for deserialization purposes.");
            }

            // With one configuration, it is used whatever entityName and version the JSON holds.
            // With several, the choice waits until the controls property.
            DynamicFormConfigDto dynForm = _dynForms.Length == 1 ? _dynForms[0] : null;

            // The converter is entered on the value's first token, so an array or primitive is
            // rejected here.
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException();
            }

            var dynFormData = new DynFormData();

            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                {
                    // Returning on the root's closing token leaves the reader where
                    // System.Text.Json expects a converter to finish.
                    return dynFormData;
                }

                if (reader.TokenType == JsonTokenType.PropertyName)
                {
                    var propertyName = reader.GetString();

                    // Moves from the property name onto its value token.
                    reader.Read();

                    if (propertyName == "entityName")
                    {
                        dynFormData.EntityName = reader.GetString();
                    }
                    else if (propertyName == "version")
                    {
                        // GetInt32 throws when version is not a number that fits in an int.
                        dynFormData.Version = reader.GetInt32();
                    }
                    else if (propertyName == "controls")
                    {
                        if (dynForm == null)
                        {
                            // Uses the entityName and version read so far, so both must come
                            // before controls in the JSON, or the lookup sees null and 0. For
                            // example, entityName 'Customer' with version 2 picks the
                            // configuration with EntityName 'Customer' and Version 2, and no match
                            // throws below.
                            dynForm = _dynForms.FirstOrDefault(x => x.EntityName == dynFormData.EntityName && x.Version == dynFormData.Version);

                            if (dynForm == null)
                            {
                                throw new JsonException($"Configuration not found for EntityName '{dynFormData.EntityName}' with version: {dynFormData.Version}.");
                            }
                        }

                        ReadControlsData(ref reader, dynForm, dynFormData);
                    }
                }
            }

            // Reached when the input runs out before the root object closes.
            throw new JsonException();
        }

        /// <summary>
        /// Reads the controls object. Each property name is looked up in the configuration, its
        /// value is read according to the configured control type, and one DynFormDataControl is
        /// added per known name, in document order.
        /// </summary>
        private void ReadControlData(ref Utf8JsonReader reader, DynamicFormConfigDto config, DynFormData dynForm)
        {
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException();
            }

            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                {
                    // Stops on the closing token of the controls object, so the caller's next Read
                    // continues in the root object.
                    break;
                }

                if (reader.TokenType == JsonTokenType.PropertyName)
                {
                    var controlName = reader.GetString();

                    var controlConfig = this.FindControl(config.Configuration, controlName);

                    if (controlConfig != null)
                    {
                        // Type and name come from the configuration rather than from the JSON, so
                        // each stored entry carries a configured control's type.
                        var control = new DynFormDataControl() { Type = controlConfig.Type, ControlName = controlConfig.Name };

                        reader.Read();

                        switch (controlConfig.Type)
                        {
                            case ControlType.TextBox:
                            case ControlType.TextArea:
                            case ControlType.Select:
                                // Null or any non-string token leaves TextValue null.
                                if (reader.TokenType == JsonTokenType.String)
                                {
                                    control.TextValue = reader.GetString();
                                }
                                break;

                            case ControlType.Numeric:
                                // Null, a value that is not a number, or a number that does not
                                // fit in a decimal, leaves the value null instead of throwing.
                                if (reader.TokenType == JsonTokenType.Number &&
                                    reader.TryGetDecimal(out var dec))
                                {
                                    control.NumericValue = dec;
                                }
                                else
                                {
                                    control.NumericValue = null;
                                }
                                break;

                            case ControlType.Date:
                                // TryGetDateTime parses ISO 8601 strings. Other strings, null and
                                // non-string tokens leave DateValue null.
                                if (reader.TokenType == JsonTokenType.String && reader.TryGetDateTime(out var dt))
                                {
                                    control.DateValue = dt;
                                }
                                else
                                {
                                    control.DateValue = null;
                                }
                                break;

                            case ControlType.Check:
                                // Only JSON true or false set the flag; null or any other token
                                // stores false.
                                if (reader.TokenType == JsonTokenType.True || reader.TokenType == JsonTokenType.False)
                                {
                                    control.BooleanValue = reader.GetBoolean();
                                }
                                else
                                {
                                    control.BooleanValue = false;
                                }
                                break;

                            default:
                                // Skip steps over the whole value, nested or not. The entry is
                                // still added, with no value set.
                                reader.Skip();
                                break;
                        }

                        // Added once per key, so a key repeated in the JSON yields two entries.
                        dynForm.Controls.Add(control);
                    }
                    else
                    {
                        // Unconfigured names are dropped. Skip, called on the property name, moves
                        // past its value, including nested objects.
                        reader.Skip();
                    }
                }
            }
        }

        /// <summary>
        /// Accepts the controls value as an object keyed by control name, which ReadControlData
        /// reads. An array is read until an EndArray and adds no controls, and any other token
        /// throws.
        /// </summary>
        private void ReadControlsData(ref Utf8JsonReader reader, DynamicFormConfigDto config, DynFormData dynForm)
        {
            if (reader.TokenType != JsonTokenType.StartArray && reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException();
            }

            if (reader.TokenType == JsonTokenType.StartArray)
            {
                while (reader.Read())
                {
                    if (reader.TokenType == JsonTokenType.EndArray)
                    {
                        break;
                    }
                }
            }

            // Checked again because after an array the reader sits on EndArray, which must not
            // reach ReadControlData.
            if (reader.TokenType == JsonTokenType.StartObject)
            {
                ReadControlData(ref reader, config, dynForm);
            }
        }

        public override void Write(Utf8JsonWriter writer, DynFormData value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();

            // Writes entityName and version before controls, the order a multi-configuration Read
            // needs to pick its configuration.
            writer.WriteString("entityName", value.EntityName);
            writer.WriteNumber("version", value.Version);

            writer.WritePropertyName("controls");
            // Controls are written as an object keyed by control name, the shape ReadControlsData
            // reads back.
            writer.WriteStartObject();

            for (var idx = 0; idx < value.Controls.Count; ++idx)
            {
                WriteDynFormControlObject(writer, value.Controls[idx]);
            }

            writer.WriteEndObject();

            writer.WriteEndObject();
        }

        private static void WriteDynFormControlObject(Utf8JsonWriter writer, DynFormDataControl control)
        {
            // The key is ControlName as stored, and on read it is matched against configured
            // control names.
            writer.WritePropertyName(control.ControlName);

            switch (control.Type)
            {
                case ControlType.TextBox:
                case ControlType.TextArea:
                case ControlType.Select:
                    // A null TextValue is written as JSON null.
                    writer.WriteStringValue(control.TextValue);
                    break;

                case ControlType.Numeric:
                    if (control.NumericValue.HasValue)
                    {
                        writer.WriteNumberValue(control.NumericValue.Value);
                    }
                    else
                    {
                        writer.WriteNullValue();
                    }
                    break;

                case ControlType.Date:
                    if (control.DateValue.HasValue)
                    {
                        // Utf8JsonWriter writes dates as ISO 8601 text, which TryGetDateTime in
                        // ReadControlData parses back.
                        writer.WriteStringValue(control.DateValue.Value);
                    }
                    else
                    {
                        writer.WriteNullValue();
                    }
                    break;

                case ControlType.Check:
                    writer.WriteBooleanValue(control.BooleanValue);
                    break;

                default:
                    // Types without a value field here are written as null, and on read that value
                    // is skipped.
                    writer.WriteNullValue();
                    break;
            }
        }
    }
}
