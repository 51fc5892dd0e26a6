using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Organizations.Dto
{
    /// <summary>
    /// A position a user can hold in an organization unit.
    /// </summary>
    public class UserPositionDto : EntityDto<long>
    {
        public string Name { get; set; }

        public bool? UseAsDefaultInNewTenants { get; set; }
    }
}
