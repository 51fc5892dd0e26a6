/*
 * Deserializes the bulletins search settings text of a SearchConfiguration into its DTO. It
 * returns null when the text is absent or is not valid JSON.
 */
using AutoMapper;
using System.Text.Json;
using Peltafen.Compliance.LdiModule.Configuration;

namespace Peltafen.Compliance.LdiModule
{
    internal class HostBulletinsSearchConfigurationDtoValueResolver : IValueResolver<SearchConfiguration, SearchConfigurationDto, HostBulletinsSearchConfigurationDto>
    {
        public HostBulletinsSearchConfigurationDto Resolve(SearchConfiguration source, SearchConfigurationDto destination, HostBulletinsSearchConfigurationDto destMember, ResolutionContext context)
        {
            if (source.BulletinsSearchConfig.IsPresent())
            {
                try
                {
                    // Only JsonException is caught, so other exception types still reach whoever
                    // runs the mapping.
                    return JsonSerializer.Deserialize<HostBulletinsSearchConfigurationDto>(source.BulletinsSearchConfig);

                }
                catch (JsonException) { }
            }

            return null;
        }
    }
}
