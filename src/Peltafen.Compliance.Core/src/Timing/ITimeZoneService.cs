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

        /// <summary>
        /// The user's time zone id when the clock keeps several time zones (UTC), else the given
        /// default.
        /// </summary>
        Task<string> CalculatePreferredTimezoneIdAsync(string defaultTimezoneId, Abp.Timing.IClockProvider clock, int? tenantId, long? userId);
    }
}
