using System.Collections.Generic;
using Abp.Configuration;
using Abp.Localization;

namespace Peltafen.Compliance.Configuration
{
    /// <summary>
    /// The main application's settings: the host's directories of the agent log and of the data
    /// import service, the document editor (Zoho) address and key, and per tenant the number of
    /// input file errors an import tolerates (10 unless the tenant changes it).
    /// </summary>
    public class ComplianceSettingProvider : SettingProvider
    {
        private static ILocalizableString L(string name) => new LocalizableString(name, ComplianceConsts.LocalizationSourceName);

        public override IEnumerable<SettingDefinition> GetSettingDefinitions(SettingDefinitionProviderContext context)
        {
            return new[]
            {
                new SettingDefinition("AgentLogDirectory", string.Empty, L("AgentLogDirectory"), scopes: SettingScopes.Application),
                new SettingDefinition("DataImportServiceBackupRootDirectory", string.Empty, L("DataImportServiceBackupRootDirectory"), scopes: SettingScopes.Application),
                new SettingDefinition("Data.ImportServiceSourceRootDirectory", string.Empty, L("Data.ImportServiceSourceRootDirectory"), scopes: SettingScopes.Application),
                new SettingDefinition("ZohoEditor.ZohoEditorBaseUrl", string.Empty, L("ZohoEditor.ZohoEditorBaseUrl"), scopes: SettingScopes.Application),
                new SettingDefinition("ZohoEditor.ZohoEditorKey", string.Empty, L("ZohoEditor.ZohoEditorKey"), scopes: SettingScopes.Application),
                new SettingDefinition("Data.Tenant.MaxInputFileErrors", "10", L("Data.Tenant.MaxInputFileErrors"), scopes: SettingScopes.Application | SettingScopes.Tenant)
            };
        }
    }
}
