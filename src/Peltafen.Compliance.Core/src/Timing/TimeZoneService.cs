using System.Threading.Tasks;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Timing;

namespace Peltafen.Compliance.Timing
{
    /// <summary>
    /// Reads the time zone setting: the tenant's value for the user and tenant scopes when a tenant
    /// is given, otherwise the application's value.
    /// </summary>
    public class TimeZoneService : ITimeZoneService, ITransientDependency
    {
        private readonly ISettingManager _settingManager;

        public TimeZoneService(ISettingManager settingManager)
        {
            _settingManager = settingManager;
        }

        public async Task<string> GetDefaultTimezoneAsync(SettingScopes settingScopes, int? tenantId)
        {
            if (settingScopes != SettingScopes.Application && tenantId.HasValue)
            {
                return await _settingManager.GetSettingValueForTenantAsync(TimingSettingNames.TimeZone, tenantId.Value);
            }

            return await _settingManager.GetSettingValueForApplicationAsync(TimingSettingNames.TimeZone);
        }

        public async Task<string> CalculatePreferredTimezoneIdAsync(string defaultTimezoneId, IClockProvider clock, int? tenantId, long? userId)
        {
            // A clock without time zones (local time) leaves dates as they are: the default applies.
            if (clock == null || !clock.SupportsMultipleTimezone)
            {
                return defaultTimezoneId;
            }

            // The user's setting falls back to the tenant's and the application's.
            var timezoneId = userId.HasValue
                ? await _settingManager.GetSettingValueForUserAsync(TimingSettingNames.TimeZone, tenantId, userId.Value)
                : await GetDefaultTimezoneAsync(SettingScopes.Tenant, tenantId);

            return string.IsNullOrWhiteSpace(timezoneId) ? defaultTimezoneId : timezoneId;
        }
    }
}
