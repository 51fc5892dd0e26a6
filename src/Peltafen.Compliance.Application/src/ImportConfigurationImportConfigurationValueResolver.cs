/*
 * Supplies an AutoMapper value resolver that turns the JSON text stored on an ImportConfiguration
 * into a PlainTextImportConfiguration for the edit input.
 */
using AutoMapper;
using System.Text.Json;
using System.Text.Json.Serialization;
using Peltafen.Compliance.Data.Capture;

namespace Peltafen.Compliance
{
    internal class ImportConfigurationImportConfigurationValueResolver : IValueResolver<ImportConfiguration, PlainTextImportConfigurationEditInput, PlainTextImportConfiguration>
    {
        public PlainTextImportConfiguration Resolve(ImportConfiguration source, PlainTextImportConfigurationEditInput destination, PlainTextImportConfiguration destMember, ResolutionContext context)
        {
            // Null, empty or whitespace-only text maps to null instead of reaching the
            // deserializer.
            if (!string.IsNullOrWhiteSpace(source.SerializedImportConfiguration))
            {
                var options = new JsonSerializerOptions();
                // Lets enum properties be read from their string names in the stored JSON.
                options.Converters.Add(new JsonStringEnumConverter());
                return JsonSerializer.Deserialize<PlainTextImportConfiguration>(source.SerializedImportConfiguration, options);
            }
            else
            {
                return null;
            }
        }
    }
}
