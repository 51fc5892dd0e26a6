/*
 * Supplies an AutoMapper value resolver that turns an ImportConfiguration's stored schedule JSON
 * into a ScheduleBase for the edit input.
 */
using AutoMapper;
using System.Text.Json;
using System.Text.Json.Serialization;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.Data.Capture;

namespace Peltafen.Compliance
{
    internal class ImportConfigurationScheduleValueResolver : IValueResolver<ImportConfiguration, PlainTextImportConfigurationEditInput, ScheduleBase>
    {
        public ScheduleBase Resolve(ImportConfiguration source, PlainTextImportConfigurationEditInput destination, ScheduleBase destMember, ResolutionContext context)
        {
            // Null, empty or whitespace-only text maps to null instead of reaching the
            // deserializer.
            if (!string.IsNullOrWhiteSpace(source.SerializedScheduleConfiguration))
            {
                var options = new JsonSerializerOptions();
                // Lets enum properties be read from their string names in the stored JSON.
                options.Converters.Add(new JsonStringEnumConverter());
                return JsonSerializer.Deserialize<ScheduleBase>(source.SerializedScheduleConfiguration, options);
            }
            else
            {
                return null;
            }
        }
    }
}
