using System;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Organizations.Dto
{
    /// <summary>
    /// A role of an organization unit, with the time it was added.
    /// </summary>
    public class OrganizationUnitRoleListDto : EntityDto
    {
        public string DisplayName { get; set; }

        public string Name { get; set; }

        public DateTime AddedTime { get; set; }
    }
}
