/*
 * Turns the stored JSON alert configuration of a BatchControlConfig into a SourceKindAlertConfig
 * for the edit input. Enum names are accepted, and the result is null when the text is absent or
 * unreadable.
 */
using AutoMapper;
using System.Text.Json;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.LdiModule.Alerts;
using Peltafen.Compliance.LdiModule.Batch;

namespace Peltafen.Compliance.LdiModule
{
    internal class BatchControlConfigEditInputSourceKindAlertConfigurationValueResolver : IValueResolver<BatchControlConfig, BatchControlConfigEditInput, SourceKindAlertConfig>
    {
        public SourceKindAlertConfig Resolve(BatchControlConfig source, BatchControlConfigEditInput destination, SourceKindAlertConfig destMember, ResolutionContext context)
        {
            if (source.SerializedSourceKindAlertConfiguration.IsPresent())
            {
                var opt = new JsonSerializerOptions();
                opt.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());

                try
                {
                    // The bare catch below swallows every exception, so malformed JSON yields null
                    // rather than failing the whole mapping.
                    return JsonSerializer.Deserialize<SourceKindAlertConfig>(source.SerializedSourceKindAlertConfiguration, opt);

                }
                catch { }
            }

            return null;
        }
    }
}
