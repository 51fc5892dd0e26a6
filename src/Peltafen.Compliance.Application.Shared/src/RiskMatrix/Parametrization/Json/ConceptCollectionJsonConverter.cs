/*
 * Reads and writes a concept collection as a JSON array in which each element wraps one concept as
 * {"type": kind, "value": object}, so the concrete kind survives the round trip. Write picks the
 * wrapper from the runtime type and serializes the concept by its concrete class. Read requires
 * "type" before "value" and then deserializes the value into DirectConcept, FunctionConcept,
 * ListConcept or RangeConcept. Any other shape or kind raises JsonException.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peltafen.Compliance.RiskMatrix.Parametrization.Json
{
    public class ConceptCollectionJsonConverter : JsonConverter<ConceptCollection>
    {
        /// <summary>
        /// Expects the reader on the array's StartArray token and returns when it reaches EndArray;
        /// for example, [{"type":"ListConcept","value":{...}}] yields a collection with one
        /// ListConcept, and [] yields an empty collection.
        /// </summary>
        public override ConceptCollection Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var result = new ConceptCollection();

            if (reader.TokenType != JsonTokenType.StartArray)
            {
                throw new JsonException();
            }

            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndArray)
                {
                    return result;
                }

                // ReadConcept receives the reader on an element's StartObject and leaves it on
                // that element's EndObject, so the next Read moves to the following element or to
                // EndArray.
                ReadConcept(ref reader, options, result);
            }

            // Running out of input before EndArray means the JSON was truncated.
            throw new JsonException();
        }

        private static void ReadConcept(ref Utf8JsonReader reader, JsonSerializerOptions options,
            ConceptCollection result)
        {
            var type = "";
            // state tracks progress through the wrapper: "init" expects the "type" property,
            // "type" expects "value", and once the value is read the switch has no case left.
            var state = "init";
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException();
            }

            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                {
                    break;
                }

                if (reader.TokenType != JsonTokenType.PropertyName)
                {
                    continue;
                }

                var propName = reader.GetString();

                switch (state)
                {
                    case "init":
                        // Property names are matched case-sensitively, so "Type" fails here.
                        if (!"type".Equals(propName))
                        {
                            throw new JsonException();
                        }

                        // Moves from the property name to its value, which must be a string naming
                        // the concept kind.
                        reader.Read();
                        if (reader.TokenType != JsonTokenType.String)
                        {
                            throw new JsonException();
                        }

                        type = reader.GetString();
                        state = "type";

                        break;

                    case "type":
                        if (!"value".Equals(propName))
                        {
                            throw new JsonException();
                        }

                        state = "value";
                        // Moves onto the value's StartObject, where JsonSerializer.Deserialize
                        // expects the reader; it returns with the reader on the matching
                        // EndObject.
                        reader.Read();
                        if (reader.TokenType != JsonTokenType.StartObject)
                        {
                            throw new JsonException();
                        }

                        // Kind names are compared case-sensitively with the four class names, and
                        // an unknown kind throws.
                        if ("DirectConcept".Equals(type))
                        {
                            result.Add((Concept)JsonSerializer.Deserialize<DirectConcept>(ref reader, options));
                        }
                        else if ("FunctionConcept".Equals(type))
                        {
                            result.Add((Concept)JsonSerializer.Deserialize<FunctionConcept>(ref reader, options));
                        }
                        else if ("ListConcept".Equals(type))
                        {
                            result.Add((Concept)JsonSerializer.Deserialize<ListConcept>(ref reader, options));
                        }
                        else if ("RangeConcept".Equals(type))
                        {
                            result.Add((Concept)JsonSerializer.Deserialize<RangeConcept>(ref reader, options));
                        }
                        else
                        {
                            throw new JsonException();
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Writes elements in collection order, so reading the output back restores the same order.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, ConceptCollection value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();

            for (var i = 0; i < value.Count; i++)
            {
                WriteConcept(writer, value[i], options);
            }

            writer.WriteEndArray();
        }

        private static void WriteConcept(Utf8JsonWriter writer, Concept concept, JsonSerializerOptions options)
        {
            // Switches on the runtime type, and each case calls the overload for that concrete
            // type; a Concept of any other class throws JsonException.
            switch (concept)
            {
                case DirectConcept c:
                    WriteConcept(writer, c, options);

                    break;
                case FunctionConcept c:
                    WriteConcept(writer, c, options);

                    break;
                case ListConcept c:
                    WriteConcept(writer, c, options);

                    break;
                case RangeConcept c:
                    WriteConcept(writer, c, options);

                    break;
                default:
                    throw new JsonException();
            }
        }

        private static void WriteConcept(Utf8JsonWriter writer, DirectConcept concept, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteString("type", "DirectConcept");
            writer.WritePropertyName("value");
            // Serializing through the concrete type writes every DirectConcept property, not only
            // those of Concept; WriteRawValue then inserts that JSON text as the "value" property.
            writer.WriteRawValue(JsonSerializer.Serialize(concept, options));
            writer.WriteEndObject();
        }

        private static void WriteConcept(Utf8JsonWriter writer, FunctionConcept concept, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            // The kind name written here must match the string Read checks for, or the element
            // cannot be loaded.
            writer.WriteString("type", "FunctionConcept");
            writer.WritePropertyName("value");
            writer.WriteRawValue(JsonSerializer.Serialize(concept, options));
            writer.WriteEndObject();
        }

        private static void WriteConcept(Utf8JsonWriter writer, ListConcept concept, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteString("type", "ListConcept");
            writer.WritePropertyName("value");
            writer.WriteRawValue(JsonSerializer.Serialize(concept, options));
            writer.WriteEndObject();
        }

        private static void WriteConcept(Utf8JsonWriter writer, RangeConcept concept, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteString("type", "RangeConcept");
            writer.WritePropertyName("value");
            writer.WriteRawValue(JsonSerializer.Serialize(concept, options));
            writer.WriteEndObject();
        }
    }
}
