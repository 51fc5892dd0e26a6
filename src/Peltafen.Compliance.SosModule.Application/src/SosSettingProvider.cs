/*
 * Declares three tenant-scoped settings for the Sos module, each with a display name looked up
 * under its own key in the "Sos" localization source. "Sos.Automation.Notification.User.Id" and
 * "Sos.Moneda.Local.Id" default to an empty string, and
 * "Sos.Remove.Ops.If.Too.Many.Errors.Detected" defaults to the text "false".
 */
using Abp.Configuration;
using Abp.Localization;

using System.Collections.Generic;


namespace Peltafen.Compliance.SosModule
{

    public class SosSettingProvider : SettingProvider
    {
        private static ILocalizableString L(string n) => new LocalizableString(n, "Sos");

        public override IEnumerable<SettingDefinition> GetSettingDefinitions(SettingDefinitionProviderContext context)
        {
            return new[]
            {
                new SettingDefinition("Sos.Automation.Notification.User.Id", "", L("Sos.Automation.Notification.User.Id"), scopes: SettingScopes.Tenant),
                new SettingDefinition("Sos.Moneda.Local.Id", "", L("Sos.Moneda.Local.Id"), scopes: SettingScopes.Tenant),
                new SettingDefinition("Sos.Remove.Ops.If.Too.Many.Errors.Detected", "false", L("Sos.Remove.Ops.If.Too.Many.Errors.Detected"), scopes: SettingScopes.Tenant)
            };
        }
    }
}
