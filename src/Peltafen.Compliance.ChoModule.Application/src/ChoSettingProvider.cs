/*
 * Declares the application settings that hold connection details for two external endpoints, plus
 * one panel style value, all localized from the Cho source. None of them has a default value, so
 * reads return null until a value is stored.
 */
using Abp.Configuration;
using Abp.Localization;
using System.Collections.Generic;

namespace Peltafen.Compliance.ChoModule
{
    public class ChoSettingProvider : SettingProvider
    {
        private static ILocalizableString L(string name)
        {
            return new LocalizableString(name, "Cho");
        }
        public override IEnumerable<SettingDefinition> GetSettingDefinitions(SettingDefinitionProviderContext context)
        {
            // Both password settings are marked isEncrypted, so the setting system stores them
            // encrypted. Only Cho.Panel.StyleSetting also allows tenant and user scopes, and the
            // tenant service relies on these for per-tenant and per-user values.
            return new[]
            {
                new SettingDefinition("Cho.Cho.BaseUri", null, L("Cho.Cho.BaseUri"), null, null, scopes: SettingScopes.Application),
                new SettingDefinition("Cho.Cho.UserName", null, L("Cho.Cho.UserName"), null, null, scopes: SettingScopes.Application),
                new SettingDefinition("Cho.Cho.Password", null, L("Cho.Cho.Password"), null, null, scopes: SettingScopes.Application, isEncrypted: true),

                new SettingDefinition("Cho.ROL.BaseUri", null, L("Cho.ROL.BaseUri"), null, null, scopes: SettingScopes.Application),
                new SettingDefinition("Cho.ROL.UserName", null, L("Cho.ROL.UserName"), null, null, scopes: SettingScopes.Application),
                new SettingDefinition("Cho.ROL.Password", null, L("Cho.ROL.Password"), null, null, scopes: SettingScopes.Application, isEncrypted: true),
                new SettingDefinition("Cho.Panel.StyleSetting", null, L("Cho.Panel.StyleSetting"), null, null, scopes: SettingScopes.Application | SettingScopes.Tenant | SettingScopes.User),
            };
        }
    }
}
