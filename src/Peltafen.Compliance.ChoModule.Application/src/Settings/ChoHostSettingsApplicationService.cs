/*
 * Host-side application service that reads and writes the application-level settings for two
 * external endpoints and the panel style. GetAllSettings assembles a ChoHostSettingsEditInput from
 * three helpers, and UpdateAllSettings writes each section back through SettingManager in a fixed
 * order. The Cho.Cho keys map to CheckOneEndpointSettings and the Cho.ROL keys map to
 * RiesgoOnlineEndpointSettings. The key strings used here must match the ones declared by
 * ChoSettingProvider.
 */
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.MultiTenancy;
using Microsoft.AspNetCore.Mvc;
using Peltafen.Compliance.SettingsModels;

namespace Peltafen.Compliance.ChoModule.Settings
{
    /// <summary>
    /// Callers need both the Cho.Host and the Cho.Host.Settings permissions, and the service is
    /// marked for the host side only.
    /// </summary>
    [AbpAuthorize("Cho.Host", "Cho.Host.Settings", RequireAllPermissions = true)]
    [MultiTenancySide(MultiTenancySides.Host)]
    public class ChoHostSettingsApplicationService : ChoAppServiceBase, IChoHostSettingsApplicationService
    {
        #region Get

        [HttpGet]
        public async Task<ChoHostSettingsEditInput> GetAllSettings()
        {
            // The three sections are read one after another, and each helper awaits its own
            // setting lookups in turn.
            return new ChoHostSettingsEditInput
            {
                CheckOneEndpointSettings = await GetCheckOneApiSettingsAsync(),
                RiesgoOnlineEndpointSettings = await GetRiesgoOnlineSettingsAsync(),
                PanelStyleSetting = await GetAppPanelStyleSettings(),
            };
        }

        private async Task<ExternalServiceEndpoint> GetCheckOneApiSettingsAsync()
        {
            return new ExternalServiceEndpoint
            {
                BaseUri = await SettingManager.GetSettingValueForApplicationAsync("Cho.Cho.BaseUri"),
                UserName = await SettingManager.GetSettingValueForApplicationAsync("Cho.Cho.UserName"),
                Password = await SettingManager.GetSettingValueForApplicationAsync("Cho.Cho.Password"),
            };
        }
        private async Task<ExternalServiceEndpoint> GetRiesgoOnlineSettingsAsync()
        {
            return new ExternalServiceEndpoint
            {
                BaseUri = await SettingManager.GetSettingValueForApplicationAsync("Cho.ROL.BaseUri"),
                UserName = await SettingManager.GetSettingValueForApplicationAsync("Cho.ROL.UserName"),
                Password = await SettingManager.GetSettingValueForApplicationAsync("Cho.ROL.Password"),
            };
        }


        #endregion

        [HttpGet]
        public async Task<ChoStyleSettings> GetAppPanelStyleSettings()
        {
            var ret = new ChoStyleSettings
            {
                ChoPanelStyleSetting = await SettingManager.GetSettingValueForApplicationAsync("Cho.Panel.StyleSetting")
            };
            // A null stored value, which is what the declared settings hold until one is set,
            // causes the whole object to be replaced with ChoStyleSettings.Default().
            if (ret.ChoPanelStyleSetting == null)
            {
                ret = ChoStyleSettings.Default(); 
            }
            return ret;
        }
        #region Update

        /// <summary>
        /// The two endpoint sections are written first and the panel style last, with every setting
        /// going through its own awaited call. If a section in input is null, its helper throws
        /// when it dereferences that section, after the earlier sections have already been written.
        /// </summary>
        [HttpPost]
        public async Task UpdateAllSettings(ChoHostSettingsEditInput input)
        {
            await UpdateCheckOneApiSettingsAsync(input.CheckOneEndpointSettings);
            await UpdateRiesgoOnlineSettingsAsync(input.RiesgoOnlineEndpointSettings);
            await UpdatePanelStyleAppSettingAsync(input.PanelStyleSetting);
        }

        private async Task UpdateCheckOneApiSettingsAsync(ExternalServiceEndpoint settings)
        {
            await SettingManager.ChangeSettingForApplicationAsync("Cho.Cho.BaseUri", settings.BaseUri);
            await SettingManager.ChangeSettingForApplicationAsync("Cho.Cho.UserName", settings.UserName);
            // The password is passed as given to Cho.Cho.Password. The provider declares that
            // setting as encrypted, so encryption happens inside the setting system.
            await SettingManager.ChangeSettingForApplicationAsync("Cho.Cho.Password", settings.Password);
        }

        private async Task UpdateRiesgoOnlineSettingsAsync(ExternalServiceEndpoint settings)
        {
            await SettingManager.ChangeSettingForApplicationAsync("Cho.ROL.BaseUri", settings.BaseUri);
            await SettingManager.ChangeSettingForApplicationAsync("Cho.ROL.UserName", settings.UserName);
            await SettingManager.ChangeSettingForApplicationAsync("Cho.ROL.Password", settings.Password);
        }
        private async Task UpdatePanelStyleAppSettingAsync(ChoStyleSettings settings)
        {
            await SettingManager.ChangeSettingForApplicationAsync("Cho.Panel.StyleSetting", settings.ChoPanelStyleSetting);
        }
        #endregion
    }
}
