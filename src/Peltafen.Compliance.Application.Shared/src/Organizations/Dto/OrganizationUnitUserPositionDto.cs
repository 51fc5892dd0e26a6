using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Organizations.Dto
{
    /// <summary>
    /// The position a member holds in an organization unit.
    /// </summary>
    public class OrganizationUnitUserPositionDto : EntityDto<long>
    {
        public long OrganizationUnitId { get; set; }

        public long UserId { get; set; }

        public long PositionId { get; set; }
    }
}
