using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Organizations.Dto
{
    /// <summary>
    /// An organization unit with its member and role counts.
    /// </summary>
    public class OrganizationUnitDto : AuditedEntityDto<long>
    {
        public long? ParentId { get; set; }

        public string Code { get; set; }

        public string DisplayName { get; set; }

        public int MemberCount { get; set; }

        public int RoleCount { get; set; }
    }
}
