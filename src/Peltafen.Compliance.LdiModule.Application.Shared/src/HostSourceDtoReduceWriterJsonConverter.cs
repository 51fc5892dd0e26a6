/*
 * Writes a HostSourceDto as JSON with only Name, Kind and Caption, dropping Id, KindId,
 * description, logo and enabled flag; reading throws NotSupportedException.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peltafen.Compliance.LdiModule
{
    public class HostSourceDtoReduceWriterJsonConverter : JsonConverter<HostSourceDto>
    {
        public override HostSourceDto Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            throw new NotSupportedException();
        }

        public override void Write(Utf8JsonWriter writer, HostSourceDto value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteString("Name", value.Name);
            writer.WritePropertyName("Kind");
            // Kind is serialized with the same options, so any kind converter registered there
            // applies; a null Kind writes null.
            writer.WriteRawValue(JsonSerializer.Serialize(value.Kind, options), skipInputValidation: false);
            writer.WriteString("Caption", value.Caption);
            writer.WriteEndObject();
        }
    }
}
