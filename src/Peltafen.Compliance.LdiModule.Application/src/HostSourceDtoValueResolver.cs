/*
 * Deserializes the serialized source list of a SearchConfiguration into a HostSourceDto array. It
 * returns null when the text is absent or is malformed JSON.
 */
using AutoMapper;
using System.Text.Json;
using Peltafen.Compliance.LdiModule.Configuration;

namespace Peltafen.Compliance.LdiModule
{
    internal class HostSourceDtoValueResolver : IValueResolver<SearchConfiguration, SearchConfigurationDto, HostSourceDto[]>
    {
        public HostSourceDto[] Resolve(SearchConfiguration source, SearchConfigurationDto destination, HostSourceDto[] destMember, ResolutionContext context)
        {
            if (source.SerializedSources.IsPresent())
            {
                try
                {
                    return JsonSerializer.Deserialize<HostSourceDto[]>(source.SerializedSources);

                }
                catch (JsonException) { }
            }

            // Only malformed JSON falls through to here, since other exceptions propagate. Absence
            // also yields null rather than an empty array.
            return null;
        }
    }
}
