using System.Collections.Generic;
using Abp.Configuration;
using Abp.Localization;

namespace Peltafen.Compliance.People
{
    /// <summary>
    /// The tenant settings of the People area. "People.SharePeopleBetweenEmpresas": whether a
    /// person is one for all the tenant's companies (true, the person has no EmpresaId) or belongs
    /// to one company; it can change only while the tenant has no people.
    /// </summary>
    public class PeopleSettingProvider : SettingProvider
    {
        private static ILocalizableString L(string name) => new LocalizableString(name, "People");

        public override IEnumerable<SettingDefinition> GetSettingDefinitions(SettingDefinitionProviderContext context)
        {
            return new[]
            {
                new SettingDefinition("People.SharePeopleBetweenEmpresas", "true", L("People.SharePeopleBetweenEmpresas"), scopes: SettingScopes.Tenant)
            };
        }
    }
}
