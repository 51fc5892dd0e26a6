/*
 * Registers three settings for the RO module, each labelled by a localizable string in the "RO"
 * source whose key equals the setting name.
 */
using System.Collections.Generic;
using Abp.Configuration;
using Abp.Localization;

namespace Peltafen.Compliance.RoModule;

public class RoSettingProvider : SettingProvider
{
    static ILocalizableString L(string n) => new LocalizableString(n, "RO");
    
    public override IEnumerable<SettingDefinition> GetSettingDefinitions(SettingDefinitionProviderContext context)
    {
        // SettingScopes.Tenant alone means each tenant can hold its own value, but users and the
        // application as a whole cannot.
        return new[]
        {
            new SettingDefinition("Ro.Default.Control.Ejecucion.Workflow", string.Empty, L("Ro.Default.Control.Ejecucion.Workflow"), scopes: SettingScopes.Tenant),
            new SettingDefinition("Ro.Default.Risk.Evaluation.Workflow", string.Empty, L("Ro.Default.Risk.Evaluation.Workflow"), scopes: SettingScopes.Tenant),
            new SettingDefinition("Ro.Evaluation.Matrix.Size", "3x3", L("Ro.Evaluation.Matrix.Size"), scopes: SettingScopes.Tenant),
        };
    }
}
