/*
 * Maps the JSON text stored on a BatchControlConfig to a SourceKindAlertConfig for the DTO. It
 * returns null when IsPresent rejects the text or when deserialization throws.
 */
using AutoMapper;
using System.Text.Json;
using Peltafen.Compliance.LdiModule.Alerts;
using Peltafen.Compliance.LdiModule.Batch;

namespace Peltafen.Compliance.LdiModule
{
    internal class BatchControlConfigDtoSourceKindAlertConfigurationValueResolver : IValueResolver<BatchControlConfig, BatchControlConfigDto, SourceKindAlertConfig>
    {
        public SourceKindAlertConfig Resolve(BatchControlConfig source, BatchControlConfigDto destination, SourceKindAlertConfig destMember, ResolutionContext context)
        {
            if (source.SerializedSourceKindAlertConfiguration.IsPresent())
            {
                var opt = new JsonSerializerOptions();
                // The string enum converter lets enum fields be read from their names as well as
                // from numbers.
                opt.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());

                try
                {
                    return JsonSerializer.Deserialize<SourceKindAlertConfig>(source.SerializedSourceKindAlertConfiguration, opt);

                }
                catch { }
            }

            // This is reached both when the text is absent and after any swallowed exception.
            return null;
        }
    }
}
