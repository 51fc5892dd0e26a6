/*
 * Input for listing timezones, carrying the setting scope for the default timezone.
 */
using Abp.Configuration;

namespace Peltafen.Compliance.Timing.Dto
{
    public class GetTimezonesInput
    {
        public SettingScopes DefaultTimezoneScope { get; set; }
    }
}
