/*
 * Serves the SOS parametrization settings of the current tenant. GetSettings reads the stored
 * setting values and adds the user and currency lists an editor picks from. UpdateSettings writes
 * the edited values back. The notification user is stored as a tenant-qualified user identifier
 * but exchanged with callers as a bare user id string, so reading and writing convert in opposite
 * directions.
 */
using Abp.Application.Services;
using Abp.Authorization;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.MultiTenancy;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule.Settings
{
    /// <summary>
    /// Callers need the named permission, and the service is marked for the tenant side, so every
    /// method works on the caller's own tenant.
    /// </summary>
    [AbpAuthorize("Sos.Tenant.ParametrizationManager")]
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class SosSettingsApplicationService : SosApplicationServiceBase, ISosSettingsApplicationService
    {
        private readonly IRepository<Authorization.Users.User, long> _userRepository;
        private readonly IRepository<SosMoneda, long> _sosMonedaRepository;

        public SosSettingsApplicationService(IRepository<Authorization.Users.User, long> userRepository,
            IRepository<SosMoneda, long> sosMonedaRepository)
        {
            _userRepository = userRepository;
            _sosMonedaRepository = sosMonedaRepository;
        }

        /// <summary>
        /// Builds the editable DTO from three tenant settings plus two lookup lists, the users and
        /// the currencies.
        /// </summary>
        private async Task<SosParametrizationSettingsEditDto> GetParametrizationSettings(int tenantId)
        {
            var automationNotificationUserId = await SettingManager.GetSettingValueForTenantAsync("Sos.Automation.Notification.User.Id", tenantId);
            // When IsPresent reports a value, the stored identifier is parsed and only its user id
            // is kept as text; otherwise the value becomes an empty string.
            automationNotificationUserId = automationNotificationUserId.IsPresent() ? Abp.UserIdentifier.Parse(automationNotificationUserId).UserId.ToString() : "";
            var monedaLocalId = await SettingManager.GetSettingValueForTenantAsync("Sos.Moneda.Local.Id", tenantId);
            
            // A missing value falls back to "false". Text that does not parse (for example "yes")
            // also leaves false, while "True" parses as true.
            bool.TryParse(await SettingManager.GetSettingValueForTenantAsync("Sos.Remove.Ops.If.Too.Many.Errors.Detected", tenantId) ?? "false",
                out var removeOpsIfTooManyErrorsDetected);

            var result = new SosParametrizationSettingsEditDto
            {
                AutomationNotificationUserId = automationNotificationUserId,
                MonedaLocalId = monedaLocalId,
                RemoveOpsIfTooManyErrorsDetected = removeOpsIfTooManyErrorsDetected
            };

            // Users of the tenant that are not deleted, ordered by name then surname, are the
            // choices for AutomationNotificationUserId.
            result.Users = ObjectMapper.Map<UserListDto[]>(await _userRepository.GetAll().AsNoTracking().Where(x => x.TenantId == tenantId
                && !x.IsDeleted).OrderBy(x => x.Name).ThenBy(x => x.Surname).ToArrayAsync());
            // Currencies are filtered only by tenant and ordered by name; they are the choices for
            // MonedaLocalId.
            result.Monedas = ObjectMapper.Map<SosMonedaDto[]>(await _sosMonedaRepository.GetAll().AsNoTracking().Where(x => x.TenantId == tenantId)
                .OrderBy(x => x.Name).ToArrayAsync());
            return result;
        }

        public async Task<SosSettingsEditDto> GetSettings()
        {
            int tenantId = GetCurrentTenantOrCrash();
            var result = new SosSettingsEditDto
            {
                ParametrizationSettings = await GetParametrizationSettings(tenantId)
            };
            return result;
        }

        /// <summary>
        /// A null settings object changes nothing. Otherwise all three settings are written, in
        /// this order.
        /// </summary>
        private async Task UpdateParametrizationSettings(int tenantId, SosParametrizationSettingsEditDto settings)
        {
            if (settings != null)
            {
                string automationNotificationUserId = null;
                // Only a positive number becomes a user identifier. "42" becomes an identifier for
                // user 42 in this tenant, while "0", "abc" or null write null instead.
                if (long.TryParse(settings.AutomationNotificationUserId, out var automationNotificationUserIdLong) && automationNotificationUserIdLong > 0)
                {
                    automationNotificationUserId = new Abp.UserIdentifier(tenantId, automationNotificationUserIdLong).ToUserIdentifierString();
                }
                await SettingManager.ChangeSettingForTenantAsync(tenantId, "Sos.Automation.Notification.User.Id", automationNotificationUserId);
                await SettingManager.ChangeSettingForTenantAsync(tenantId, "Sos.Moneda.Local.Id", settings.MonedaLocalId);
                // The flag is stored as lowercase "true" or "false", which
                // GetParametrizationSettings parses back.
                await SettingManager.ChangeSettingForTenantAsync(tenantId, "Sos.Remove.Ops.If.Too.Many.Errors.Detected", 
                    settings.RemoveOpsIfTooManyErrorsDetected ? "true" : "false");
            }
        }

        public async Task UpdateSettings(SosSettingsEditDto settings)
        {
            int tenantId = GetCurrentTenantOrCrash();
            // Only the parametrization section of the DTO is applied.
            await UpdateParametrizationSettings(tenantId, settings.ParametrizationSettings);
        }
    }
}
