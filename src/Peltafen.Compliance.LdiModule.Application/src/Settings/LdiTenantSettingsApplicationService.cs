/*
 * Reads and writes two retention settings at tenant level. Each call first takes the tenant id
 * from the inherited GetCurrentTenantIdOrCrash helper and uses that id for both settings.
 */
using System;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Dependency;
using Abp.MultiTenancy;
using Microsoft.AspNetCore.Authorization;

namespace Peltafen.Compliance.LdiModule.Settings
{
    [AbpAuthorize("Ldi.Tenant.Ui", "Ldi.Tenant.Ui.Config", RequireAllPermissions = true)]
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class LdiTenantSettingsApplicationService : LdiApplicationServiceBase, ILdiTenantSettingsApplicationService, ITransientDependency
    {
        public async Task<LdiTenantSettingsEditDto> GetAllSettings()
        {
            // The id is resolved before any setting is read, so both values come from the same
            // tenant.
            var tenantId = GetCurrentTenantIdOrCrash();

            var result = new LdiTenantSettingsEditDto {
                ApiSearchesRetention = await SettingManager.GetSettingValueForTenantAsync("Ldi.Tenant.ApiSearchRetention", tenantId),
                OnLineSearchesRetention = await SettingManager.GetSettingValueForTenantAsync("Ldi.Tenant.OnLineSearchesRetention", tenantId),
            };

            return result;
        }
        public async Task UpdateAllSettings(LdiTenantSettingsEditDto input)
        {
            // The id is taken before anything is written, so both changes go to the tenant of the
            // current call.
            var tenantId = GetCurrentTenantIdOrCrash();

            // The retention values are passed through as the strings given in the DTO, with no
            // parsing here.
            await SettingManager.ChangeSettingForTenantAsync(tenantId,"Ldi.Tenant.ApiSearchRetention", input.ApiSearchesRetention);
            await SettingManager.ChangeSettingForTenantAsync(tenantId,"Ldi.Tenant.OnLineSearchesRetention", input.OnLineSearchesRetention);

            
        }
    }
}
