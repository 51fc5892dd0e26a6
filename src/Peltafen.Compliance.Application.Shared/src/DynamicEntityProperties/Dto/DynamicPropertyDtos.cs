using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.DynamicEntityProperties.Dto
{
    /// <summary>
    /// A dynamic property definition.
    /// </summary>
    public class DynamicPropertyDto : EntityDto
    {
        public string PropertyName { get; set; }

        public string DisplayName { get; set; }

        public string InputType { get; set; }

        public string Permission { get; set; }

        public int? TenantId { get; set; }
    }

    /// <summary>
    /// One allowed value of a dynamic property.
    /// </summary>
    public class DynamicPropertyValueDto : EntityDto
    {
        public string Value { get; set; }

        public int? TenantId { get; set; }

        public int DynamicPropertyId { get; set; }
    }

    /// <summary>
    /// A dynamic property attached to an entity type; DynamicPropertyName is its display name (translated when it is a localization key).
    /// </summary>
    public class DynamicEntityPropertyDto : EntityDto
    {
        public string EntityFullName { get; set; }

        public string DynamicPropertyName { get; set; }

        public int DynamicPropertyId { get; set; }

        public int? TenantId { get; set; }
    }

    /// <summary>
    /// The value of a dynamic property for one entity.
    /// </summary>
    public class DynamicEntityPropertyValueDto : EntityDto
    {
        public string Value { get; set; }

        public string EntityId { get; set; }

        public int DynamicEntityPropertyId { get; set; }

        public int? TenantId { get; set; }
    }
}
