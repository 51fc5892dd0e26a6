using System.Threading.Tasks;
using Abp.Configuration;

namespace Peltafen.Compliance.Timing
{
    /// <summary>
    /// Gives the time zone id (Abp.Timing.TimeZone setting) that applies at a setting scope.
    /// </summary>
    public interface ITimeZoneService
    {
        Task<string> GetDefaultTimezoneAsync(SettingScopes settingScopes, int? tenantId);
    }
}
