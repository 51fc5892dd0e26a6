/*
 * Provides read and update endpoints for one tenant setting, the maximum number of input file
 * errors. They are open only on the tenant side and only to callers holding the
 * "Data.Configuration" permission. Both go through SettingManager for the current tenant id, and
 * the value is passed through as the string the setting system stores.
 */
using Abp.Application.Services;
using Abp.Authorization;
using Abp.MultiTenancy;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace Peltafen.Compliance.Data.Settings
{
    [MultiTenancySide(MultiTenancySides.Tenant)]
    [AbpAuthorize("Data.Configuration")]
    public class DataSettingsApplicationService : ComplianceAppServiceBase, IDataSettingsApplicationService
    {
        public DataSettingsApplicationService()
        {
            LocalizationSourceName = "Data";
        }

        [HttpGet]
        public async Task<DataSettingsEditDto> GetSettings()
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            DataSettingsEditDto output = new DataSettingsEditDto();
            output.MaxInputFileErrors = await SettingManager.GetSettingValueForTenantAsync("Data.Tenant.MaxInputFileErrors", tenantId);
            return output;
        }

        [HttpPost]
        public async Task UpdateSettings(DataSettingsEditDto settings)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            await SettingManager.ChangeSettingForTenantAsync(tenantId,
                "Data.Tenant.MaxInputFileErrors", settings.MaxInputFileErrors);
        }
    }
}
