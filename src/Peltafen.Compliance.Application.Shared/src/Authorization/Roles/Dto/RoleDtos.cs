using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Authorization.Roles.Dto
{
    /// <summary>
    /// A role as edited.
    /// </summary>
    public class RoleEditDto
    {
        public int? Id { get; set; }

        public string DisplayName { get; set; }

        public bool IsDefault { get; set; }
    }

    /// <summary>
    /// A role as listed.
    /// </summary>
    public class RoleListDto : EntityDto
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public bool IsStatic { get; set; }

        public bool IsDefault { get; set; }
    }
}
