/*
 * Writes a HostSourceKindDto as a JSON object with only Code and Legend, omitting Id; reading
 * throws NotSupportedException.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peltafen.Compliance.LdiModule
{
    public class HostSourceKindDtoReduceWriterJsonConverter : JsonConverter<HostSourceKindDto>
    {
        public override HostSourceKindDto Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            throw new NotSupportedException();
        }

        public override void Write(Utf8JsonWriter writer, HostSourceKindDto value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            // Names are written literally, so the options' naming policy does not change them.
            writer.WriteString("Code", value.Code);
            writer.WriteString("Legend", value.Legend);
            writer.WriteEndObject();
        }
    }
}
