/*
 * Editor payload that bundles a configuration edit input with the entity display name,
 * organization units and the properties offered for tab conditions.
 */
using Peltafen.Compliance.Data.DynamicForms.Configuration;
using Peltafen.Compliance.Organizations.Dto;

namespace Peltafen.Compliance.Data.DynamicForms
{
    public class DynamicFormConfigEditDto
    {
        public DynamicFormConfigEditInput Item { get; set; }

        public string EntityDisplayName { get; set; }

        public OrganizationUnitDto[] OrganizationUnits { get; set; }

        public DynFormPropertyInfo[] TabConditioningProperties { get; set; }
    }
}
