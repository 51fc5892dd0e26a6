/*
 * Supplies the properties a dynamic form can use to condition tabs, for each entity name. Only
 * "People.Customer" gets one: a numeric personType with localized options 1 and 2, the same
 * PersonType values the people segments filter on.
 */
using Peltafen.Compliance.Data.DynamicForms;
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Domain.Services;
using Abp;

namespace Peltafen.Compliance.People
{
    public class PeopleTabConditioningPropertiesProvider : DomainService, ITabConditioningPropertiesProvider, ITransientDependency
    {
        public PeopleTabConditioningPropertiesProvider()
        {
            LocalizationSourceName = "People";
        }

        public Task<DynFormPropertyInfo[]> GetPropertiesAsync(string entityName)
        {
            // An exact, ordinal match. Any other name, including null or "people.customer", falls
            // through to the empty array below.
            if ("People.Customer".Equals(entityName))
            {
                var properties = new DynFormPropertyInfo[]
                {
                    new DynFormPropertyInfo()
                    {
                        Name = "personType",
                        DisplayName = L("Person.Lbl.PersonType"),
                        PropertyType = Data.DataType.Number,
                        Options = new List<NameValue>()
                        {
                            new NameValue(L("PersonType.PersonaFisica"), "1"),
                            new NameValue(L("PersonType.PersonaJuridica"), "2"),
                        }
                    }
                };

                return Task.FromResult(properties);
            }

            return Task.FromResult(System.Array.Empty<DynFormPropertyInfo>());
        }
    }
}
