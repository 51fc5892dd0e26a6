/*
 * Reads and writes application-wide host settings through ABP's SettingManager, in three groups:
 * agent, data import and editor. GetSettings builds one combined DTO by awaiting each group's
 * private reader in turn. UpdateSettings takes the same DTO shape and passes each group to its
 * private writer. Each reader and its writer use the same setting-name strings, so a name changed
 * on one side must be changed on the other.
 */
using System;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Configuration;

using Microsoft.AspNetCore.Mvc;
using Peltafen.Compliance.Configuration.Host.AppSettingsDtos;

namespace Peltafen.Compliance.Configuration.Host
{
    /// <summary>
    /// The permission applies to the whole class, so both public endpoints require it.
    /// </summary>
    [AbpAuthorize("Pages.Administration.Host.Settings")]
    public class HostAppSettingsApplicationService 
        : ComplianceAppServiceBase, IHostAppSettingsApplicationService
    {
        private async Task<AgentModuleSettingsEditDto> GetAgentModuleSettings()
        {
            return new AgentModuleSettingsEditDto
            {
                LogDirectory = await SettingManager.GetSettingValueForApplicationAsync("AgentLogDirectory")
            };
        }

        private async Task<DataModuleSettingsEditDto> GetDataModuleSettings()
        {
            // The two directory keys differ in form, one dotted and one not;
            // UpdateDataModuleSettings writes to exactly these strings.
            return new DataModuleSettingsEditDto
            {
                ImportServiceBackupRootDirectory = await SettingManager.GetSettingValueForApplicationAsync("DataImportServiceBackupRootDirectory"),
                ImportServiceSourceRootDirectory =  await SettingManager.GetSettingValueForApplicationAsync("Data.ImportServiceSourceRootDirectory")
            };
        }
        private async Task<ZohoEditorSettingsEditDto> GetZohoEditorSettings()
        {
            return new ZohoEditorSettingsEditDto
            {
                ZohoEditorBaseUrl = await SettingManager.GetSettingValueForApplicationAsync("ZohoEditor.ZohoEditorBaseUrl"),
                ZohoEditorKey = await SettingManager.GetSettingValueForApplicationAsync("ZohoEditor.ZohoEditorKey")
            };
        }

        [HttpGet]
        public async Task<AppSettingsEditDto> GetSettings()
        {
            // The groups are awaited one after another, not in parallel.
            return new AppSettingsEditDto
            {
                AgentModule = await GetAgentModuleSettings(),
                DataModule = await GetDataModuleSettings(),
                ZohoEditor = await GetZohoEditorSettings()
            };
        }

        private async Task UpdateAgentModuleSettings(AgentModuleSettingsEditDto input)
        {
            // If the group is null, null is sent as the new value; the write is not skipped.
            await SettingManager.ChangeSettingForApplicationAsync("AgentLogDirectory", input?.LogDirectory);
        }

        private async Task UpdateDataModuleSettings(DataModuleSettingsEditDto input)
        {
            await SettingManager.ChangeSettingForApplicationAsync("DataImportServiceBackupRootDirectory", input?.ImportServiceBackupRootDirectory);
            await SettingManager.ChangeSettingForApplicationAsync("Data.ImportServiceSourceRootDirectory", input?.ImportServiceSourceRootDirectory) ;
        }
        private async Task UpdateZohoEditorSettings(ZohoEditorSettingsEditDto input)
        {
            await SettingManager.ChangeSettingForApplicationAsync("ZohoEditor.ZohoEditorBaseUrl", input?.ZohoEditorBaseUrl);
            await SettingManager.ChangeSettingForApplicationAsync("ZohoEditor.ZohoEditorKey", input?.ZohoEditorKey);
        }


        [HttpPost]
        public async Task UpdateSettings(AppSettingsEditDto settings)
        {
            
            // settings is dereferenced directly, so it must be non-null, while each group inside
            // it may be null; groups are written in this order.
            await UpdateAgentModuleSettings(settings.AgentModule);
            await UpdateDataModuleSettings(settings.DataModule);
            await UpdateZohoEditorSettings(settings.ZohoEditor);
        }
    }
}
