using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Organizations.Dto
{
    /// <summary>
    /// An organization unit with the id of its level.
    /// </summary>
    public class OrganizationUnitWithLevelDto : EntityDto<long>
    {
        public long? ParentId { get; set; }

        public string Code { get; set; }

        public string DisplayName { get; set; }

        public long? Level { get; set; }
    }
}
