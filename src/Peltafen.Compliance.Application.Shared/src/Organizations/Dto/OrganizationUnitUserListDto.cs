using System;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Organizations.Dto
{
    /// <summary>
    /// A user of an organization unit, with the time it was added and its position there.
    /// </summary>
    public class OrganizationUnitUserListDto : EntityDto<long>
    {
        public string Name { get; set; }

        public string Surname { get; set; }

        public string UserName { get; set; }

        public string EmailAddress { get; set; }

        public DateTime AddedTime { get; set; }

        public UserPositionDto Position { get; set; }
    }
}
