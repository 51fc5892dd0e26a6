/*
 * Declares the module's settings to the ABP setting system, which stores and reads their values
 * and shows their localized display names. Each definition uses its own name as its localization
 * key in the "Ldi" source. The ones that give no default or scope get null as their default and
 * the library's default scope. The password entries are marked encrypted, so ABP encrypts their
 * stored values. The two retention settings and the name synonyms have defaults and their own
 * scopes.
 */
using Abp.Configuration;
using Abp.Localization;
using System.Collections.Generic;

namespace Peltafen.Compliance.LdiModule
{
    public class LdiSettingsProvider : SettingProvider
    {
        /// <summary>
        /// Wraps a key as a localizable string of the "Ldi" source. The text is looked up only when
        /// it is shown, so a key with no translation is not found at this point.
        /// </summary>
        static ILocalizableString L(string name)
        {
            return new LocalizableString(name, "Ldi");
        }

        /// <summary>
        /// ABP calls this while it builds its setting definitions and reads only the returned
        /// array. Nothing in the method uses the context.
        /// </summary>
        public override IEnumerable<SettingDefinition> GetSettingDefinitions(SettingDefinitionProviderContext context)
        {
            // ABP stores setting values under the setting name, so renaming an entry leaves values
            // saved under the old name unread. The retention entries apply only at tenant level
            // and default to "90". The synonyms entry can be set at application or tenant level
            // and defaults to an empty string.
            return new[]
            {
                new SettingDefinition("Ldi.BO.Endpoint", null, L("Ldi.BO.Endpoint"), isEncrypted:false),
                new SettingDefinition("Ldi.BO.UserName", null, L("Ldi.BO.UserName"), isEncrypted:false),
                new SettingDefinition("Ldi.BO.Password", null, L("Ldi.BO.Password"), isEncrypted:true),
                new SettingDefinition("Ldi.ES.Endpoint", null, L("Ldi.ES.Endpoint"), isEncrypted:false),
                new SettingDefinition("Ldi.ES.UserName", null, L("Ldi.ES.UserName"), isEncrypted:false),
                new SettingDefinition("Ldi.ES.Password", null, L("Ldi.ES.Password"), isEncrypted:true),
                new SettingDefinition("Ldi.ES.KeepAliveTcpConnection", null, L("Ldi.ES.KeepAliveTcpConnection"), isEncrypted:false),
                new SettingDefinition("Ldi.ES.IndexName", null, L("Ldi.ES.IndexName"), isEncrypted:false),
                new SettingDefinition("Ldi.IF.Endpoint", null, L("Ldi.IF.Endpoint"), isEncrypted:false),
                new SettingDefinition("Ldi.PC1.Endpoint", null, L("Ldi.PC1.Endpoint"), isEncrypted:false),
                new SettingDefinition("Ldi.PC2.Endpoint", null, L("Ldi.PC2.Endpoint"), isEncrypted:false),
                new SettingDefinition("Ldi.PC3.Endpoint", null, L("Ldi.PC3.Endpoint"), isEncrypted:false),
                new SettingDefinition("Ldi.PC4.Endpoint", null, L("Ldi.PC4.Endpoint"), isEncrypted:false),
                new SettingDefinition("Ldi.PC5.Endpoint", null, L("Ldi.PC5.Endpoint"), isEncrypted:false),
                new SettingDefinition("Ldi.PC6.Endpoint", null, L("Ldi.PC6.Endpoint"), isEncrypted:false),
                new SettingDefinition("Ldi.PC7.Endpoint", null, L("Ldi.PC7.Endpoint"), isEncrypted:false),
                new SettingDefinition("Ldi.PC8.Endpoint", null, L("Ldi.PC8.Endpoint"), isEncrypted:false),
                new SettingDefinition("Ldi.PC9.Endpoint", null, L("Ldi.PC9.Endpoint"), isEncrypted:false),
                new SettingDefinition("Ldi.PC10.Endpoint", null, L("Ldi.PC10.Endpoint"), isEncrypted:false),
                new SettingDefinition("Ldi.PC11.Endpoint", null, L("Ldi.PC11.Endpoint"), isEncrypted:false),
                new SettingDefinition("Ldi.PC12.Endpoint", null, L("Ldi.PC12.Endpoint"), isEncrypted:false),
                new SettingDefinition("Ldi.PC13.Endpoint", null, L("Ldi.PC13.Endpoint"), isEncrypted:false),
                new SettingDefinition("Ldi.PC14.Endpoint", null, L("Ldi.PC14.Endpoint"), isEncrypted:false),
                new SettingDefinition("Ldi.Packs.Ecuador.BaseUri", null, L("Ldi.Packs.Ecuador.BaseUri"), isEncrypted:false),
                new SettingDefinition("Ldi.Packs.Ecuador.ApiKey", null, L("Ldi.Packs.Ecuador.ApiKey"), isEncrypted:false),
                new SettingDefinition("Ldi.MI.Endpoint", null, L("Ldi.MI.Endpoint"), isEncrypted:false),
                new SettingDefinition("Ldi.MI.UserName", null, L("Ldi.MI.UserName"), isEncrypted:false),
                new SettingDefinition("Ldi.MI.Password", null, L("Ldi.MI.Password"), isEncrypted:true),
                new SettingDefinition("Ldi.Tenant.ApiSearchRetention", "90", L("Ldi.Tenant.ApiSearchRetention"), scopes: SettingScopes.Tenant, isEncrypted: false),
                new SettingDefinition("Ldi.Tenant.OnLineSearchesRetention", "90", L("Ldi.Tenant.OnLineSearchesRetention"), scopes: SettingScopes.Tenant, isEncrypted: false),
                // The name synonyms of the advanced search: one group a line, names separated by commas.
                new SettingDefinition("Ldi.Tenant.NameSynonyms", "", L("Ldi.Tenant.NameSynonyms"), scopes: SettingScopes.Application | SettingScopes.Tenant, isEncrypted: false)
            };
        }
    }
}
