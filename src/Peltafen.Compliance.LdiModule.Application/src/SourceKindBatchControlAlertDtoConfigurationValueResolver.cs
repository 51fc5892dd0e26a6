/*
 * Turns the serialized configuration of a SourceKindBatchControlAlert into a SourceKindAlertConfig
 * for its DTO, using the same enum-name handling as the batch config resolvers.
 */
using AutoMapper;
using System.Text.Json;
using Peltafen.Compliance.LdiModule.Alerts;
using Peltafen.Compliance.LdiModule.Batch;

namespace Peltafen.Compliance.LdiModule
{
    internal class SourceKindBatchControlAlertDtoConfigurationValueResolver : IValueResolver<SourceKindBatchControlAlert, SourceKindBatchControlAlertDto, SourceKindAlertConfig>
    {
        public SourceKindAlertConfig Resolve(SourceKindBatchControlAlert source, SourceKindBatchControlAlertDto destination, SourceKindAlertConfig destMember, ResolutionContext context)
        {
            if (source.SerializedConfiguration.IsPresent())
            {
                // New options are built on each call. The converter lets enum members stored as
                // names be read instead of throwing and ending in null.
                var opt = new JsonSerializerOptions();
                opt.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());

                try
                {
                    return JsonSerializer.Deserialize<SourceKindAlertConfig>(source.SerializedConfiguration, opt);

                }
                catch { }
            }

            return null;
        }
    }
}
