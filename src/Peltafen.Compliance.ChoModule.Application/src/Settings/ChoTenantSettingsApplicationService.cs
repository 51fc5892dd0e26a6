/*
 * Tenant-side service that reads and stores the panel style setting for a user or for a tenant. A
 * read falls back from the user's own value to the tenant's value, and then to
 * ChoStyleSettings.Default(). A write stores the value at tenant level when the caller is in the
 * Admin role, and at user level otherwise.
 */
using System.Linq;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.MultiTenancy;
using Abp.Runtime.Session;
using Microsoft.AspNetCore.Mvc;

namespace Peltafen.Compliance.ChoModule.Settings
{
    [AbpAuthorize("Cho")]
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class ChoTenantSettingsApplicationService : ChoAppServiceBase, IChoTenantSettingsApplicationService
    {
       
        #region Get

        [HttpGet]
        public async Task<ChoStyleSettings> GetUserPanelStyleSettings()
        {
            var userIdentifier = AbpSession.ToUserIdentifier();
            var ret = new ChoStyleSettings
            {
                ChoPanelStyleSetting =
                    await SettingManager.GetSettingValueForUserAsync("Cho.Panel.StyleSetting", userIdentifier),
            };
            // For example, a user with no value of their own but with a tenant value gets the
            // tenant value. When neither is set, the default object is returned.
            if (ret.ChoPanelStyleSetting == null)
            {
                var currentTenantId = GetCurrentTenantIdOrCrash();
                ret.ChoPanelStyleSetting =
                    await SettingManager.GetSettingValueForTenantAsync("Cho.Panel.StyleSetting",
                        currentTenantId);
            }
            if (ret.ChoPanelStyleSetting == null)
            {
                ret = ChoStyleSettings.Default();
            }
            return ret;
        }

        #endregion

        [HttpPost]
        public async Task UpdatePanelStyleUserSettingAsync(ChoStyleSettings settings)
        {
            var userIdentifier = AbpSession.ToUserIdentifier();

            // Admin membership is checked by loading every user in the Admin role and comparing
            // UserIdentifier values, which match on tenant id as well as user id.
            var users = await UserManager.GetUsersInRoleAsync("Admin");
            if (users.Any(t=> t.ToUserIdentifier().Equals(userIdentifier) ))
            {
                var currentTenantId = GetCurrentTenantIdOrCrash();
                await SettingManager.ChangeSettingForTenantAsync(currentTenantId, "Cho.Panel.StyleSetting", settings.ChoPanelStyleSetting);
            }
            else
            {
                await SettingManager.ChangeSettingForUserAsync(userIdentifier, "Cho.Panel.StyleSetting", settings.ChoPanelStyleSetting);
            }
        }
    }
}
