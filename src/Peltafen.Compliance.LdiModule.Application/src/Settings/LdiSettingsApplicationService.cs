/*
 * Reads and writes the application-level values of four groups of external search settings, kept
 * under fixed keys prefixed Ldi.BO, Ldi.IF, Ldi.MI and Ldi.ES. GetAllSettings fills one edit DTO
 * by calling a private reader for each group. UpdateAllSettings hands each group of the same DTO
 * to a matching private writer that uses the same keys, so a DTO returned by the read can be sent
 * back unchanged. Both paths go only through the inherited SettingManager and keep no state of
 * their own.
 */
using System;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Dependency;
using Abp.MultiTenancy;
using Microsoft.AspNetCore.Authorization;
using Peltafen.Compliance.SettingsModels;

namespace Peltafen.Compliance.LdiModule.Settings
{
    /// <summary>
    /// With RequireAllPermissions set to true, a caller that lacks either one of the two
    /// permissions is refused.
    /// </summary>
    [AbpAuthorize("Ldi.Host", "Ldi.Host.Settings", RequireAllPermissions = true)]
    [MultiTenancySide(MultiTenancySides.Host)]
    public class LdiSettingsApplicationService : LdiApplicationServiceBase, ILdiSettingsApplicationService, ITransientDependency
    {
        public async Task<LdiSettingsEditDto> GetAllSettings()
        {
            

            // Each group is awaited in turn inside the initializer, so the four reads run one
            // after another, not in parallel.
            var result = new LdiSettingsEditDto {
                BulletinsSearchSettings = await GetBulletinsSearchSettingsAsync(),
                InformacionFiscalSettings = await GetInformacionFiscalSearchSettingsAsync(),
                MoreInfoSearchSettings = await GetMoreInfoSearchSettingsAsync(),
                SourcesSearchSettings = await GetSourcesSearchSettingsAsync(),
                
            };

            return result;
        }
       
        private async Task<ExternalServiceEndpoint> GetBulletinsSearchSettingsAsync()
        {
            // The false argument turns off fallback to the setting's default value, so only a
            // value stored for the application is read.
            var settings = new ExternalServiceEndpoint() {
                BaseUri = await SettingManager.GetSettingValueForApplicationAsync("Ldi.BO.Endpoint", false),
                UserName = await SettingManager.GetSettingValueForApplicationAsync("Ldi.BO.UserName", false),
                Password = await SettingManager.GetSettingValueForApplicationAsync("Ldi.BO.Password", false),
            };
            return settings;
        }

        private async Task<ExternalServiceEndpoint> GetInformacionFiscalSearchSettingsAsync()
        {
            // Only the endpoint is kept for this group. UserName and Password stay unset here, and
            // the matching writer ignores them.
            var settings = new ExternalServiceEndpoint() {
                BaseUri = await SettingManager.GetSettingValueForApplicationAsync("Ldi.IF.Endpoint", false),
            };
            return settings;
        }

        private async Task<ExternalServiceEndpoint> GetMoreInfoSearchSettingsAsync()
        {
            var settings = new ExternalServiceEndpoint() {
                BaseUri = await SettingManager.GetSettingValueForApplicationAsync("Ldi.MI.Endpoint", false),
                UserName = await SettingManager.GetSettingValueForApplicationAsync("Ldi.MI.UserName", false),
                Password = await SettingManager.GetSettingValueForApplicationAsync("Ldi.MI.Password", false),
            };
            return settings;
        }

        private async Task<ElasticSeachSettings> GetSourcesSearchSettingsAsync()
        {
            // bool.TryParse accepts "true" or "false" in any letter case. A missing value, or any
            // other text such as "yes", fails and leaves keepAlive false, so a bad stored value
            // does not throw here.
            if (!bool.TryParse(await SettingManager.GetSettingValueForApplicationAsync("Ldi.ES.KeepAliveTcpConnection", false), out var keepAlive))
                keepAlive = false;

            var settings = new ElasticSeachSettings() {
                BaseUri = await SettingManager.GetSettingValueForApplicationAsync("Ldi.ES.Endpoint", false),
                UserName = await SettingManager.GetSettingValueForApplicationAsync("Ldi.ES.UserName", false),
                Password = await SettingManager.GetSettingValueForApplicationAsync("Ldi.ES.Password", false),
                IndexName = await SettingManager.GetSettingValueForApplicationAsync("Ldi.ES.IndexName", false),
                KeepAliveTcpConnection = keepAlive
                
            };


            return settings;
        }






        public async Task UpdateAllSettings(LdiSettingsEditDto input)
        {
            // Groups are written in the same order they are read, each awaited before the next. A
            // null group in input makes its writer throw on its first property access, after the
            // earlier groups have already been passed to SettingManager.
            await UpdateBulletinsSearchSettingsAsync(input.BulletinsSearchSettings);
            await UpdateInformacionFiscalSearchSettingsAsync(input.InformacionFiscalSettings);
            await UpdateMoreInfoSearchSettingsAsync(input.MoreInfoSearchSettings);
            await UpdateSourcesSearchSettingsAsync(input.SourcesSearchSettings);
            
        }

        private async Task UpdateBulletinsSearchSettingsAsync(ExternalServiceEndpoint settings)
        {
            await SettingManager.ChangeSettingForApplicationAsync("Ldi.BO.Endpoint", settings.BaseUri);
            await SettingManager.ChangeSettingForApplicationAsync("Ldi.BO.UserName", settings.UserName);
            await SettingManager.ChangeSettingForApplicationAsync("Ldi.BO.Password", settings.Password);
        }

        private async Task UpdateInformacionFiscalSearchSettingsAsync(ExternalServiceEndpoint settings)
        {
            // Only BaseUri is stored. Any UserName or Password sent in this group is dropped.
            await SettingManager.ChangeSettingForApplicationAsync("Ldi.IF.Endpoint", settings.BaseUri);
        }

        private async Task UpdateMoreInfoSearchSettingsAsync(ExternalServiceEndpoint settings)
        {
            await SettingManager.ChangeSettingForApplicationAsync("Ldi.MI.Endpoint", settings.BaseUri);
            await SettingManager.ChangeSettingForApplicationAsync("Ldi.MI.UserName", settings.UserName);
            await SettingManager.ChangeSettingForApplicationAsync("Ldi.MI.Password", settings.Password);
        }
        private async Task UpdateSourcesSearchSettingsAsync(ElasticSeachSettings settings)
        {
            await SettingManager.ChangeSettingForApplicationAsync("Ldi.ES.Endpoint", settings.BaseUri);
            await SettingManager.ChangeSettingForApplicationAsync("Ldi.ES.UserName", settings.UserName);
            await SettingManager.ChangeSettingForApplicationAsync("Ldi.ES.Password", settings.Password);
            await SettingManager.ChangeSettingForApplicationAsync("Ldi.ES.IndexName", settings.IndexName);

            // The flag is stored as bool.TrueString or bool.FalseString ("True" or "False"). The
            // TryParse in GetSourcesSearchSettingsAsync reads either one back to the same value.
            await SettingManager.ChangeSettingForApplicationAsync("Ldi.ES.KeepAliveTcpConnection", settings.KeepAliveTcpConnection ? bool.TrueString : bool.FalseString);
        }

        
    }
}
