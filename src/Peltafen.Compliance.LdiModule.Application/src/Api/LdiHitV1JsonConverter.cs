/*
 * Serializes a Hit to a flat JSON object with fixed property names. The source is nested under
 * "fuente" and its kind under "kind", but reading JSON back is not supported. Write emits the
 * properties in a fixed order and hands the source to WriteSource, which hands the kind to
 * WriteSourceKind. Each helper writes its property name first, then either null or an object, so a
 * missing source or kind still yields the key.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Peltafen.Compliance.LdiModule;
using Peltafen.Compliance.LdiModule.SearchEngines;

namespace Peltafen.Compliance.LdiModule.Api
{
	/// <summary>
	/// Escribe un Hit en json (versión 1). La lectura no está soportada.
	/// </summary>
	public class LdiHitV1JsonConverter : JsonConverter<Hit>
	{
		/// <inheritdoc/>
		public override Hit Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
		{
			// Any deserialization of Hit through this converter fails here.
			throw new NotImplementedException();
		}

		/// <inheritdoc/>
		public override void Write(Utf8JsonWriter writer, Hit value, JsonSerializerOptions options)
		{
			writer.WriteStartObject();
			WriteSource(writer, value.Fuente);
			writer.WriteString("id", value.Id);
			writer.WriteString("nombre", value.Nombre);
			writer.WriteString("documento", value.Documento);
			writer.WriteString("idTributaria", value.IdTributaria);
			writer.WriteBoolean("isDocumentMatch", value.IsDocumentMatch);
			writer.WriteNumber("score", value.Score);
			writer.WriteString("sdnId", value.SdnId);
			// A null date becomes an explicit JSON null. Otherwise the value is formatted to whole
			// seconds, and the trailing Z is copied literally, without converting the value to
			// UTC.
			if (value.FechaNovedad != null)
				writer.WriteString("fechaNovedad", value.FechaNovedad.Value.ToString("yyyy-MM-ddTHH:mm:ssZ"));
			else
				writer.WriteNull("fechaNovedad");
			writer.WriteString("cargo", value.Cargo);
			writer.WriteString("domicilio", value.Domicilio);
			writer.WriteString("institucion", value.Institucion);
			writer.WriteString("pais", value.Pais);
			writer.WriteString("relacion", value.Relacion);
			writer.WriteString("residencia", value.Residencia);
			writer.WriteString("url", value.Url);
			writer.WriteEndObject();
		}

		private static void WriteSource(Utf8JsonWriter writer, HostSourceDto source)
		{
			// The name is written before the null check, so "fuente" appears even when the source
			// is null.
			writer.WritePropertyName("fuente");
			if (source == null)
			{
				writer.WriteNullValue();
				return;
			}

			writer.WriteStartObject();
			writer.WriteString("name", source.Name);
			writer.WriteNumber("kindId", source.KindId);
			WriteSourceKind(writer, source.Kind);
			writer.WriteString("caption", source.Caption);
			writer.WriteString("description", source.Description);
			writer.WriteString("logoUrl", source.LogoUrl);
			writer.WriteNumber("id", source.Id);
			writer.WriteEndObject();
		}

		private static void WriteSourceKind(Utf8JsonWriter writer, HostSourceKindDto kind)
		{
			// As with "fuente", the key is emitted before checking for null.
			writer.WritePropertyName("kind");
			if (kind == null)
			{
				writer.WriteNullValue();
				return;
			}

			writer.WriteStartObject();
			writer.WriteString("code", kind.Code);
			writer.WriteString("legend", kind.Legend);
			writer.WriteNumber("id", kind.Id);
			writer.WriteEndObject();
		}
	}
}
