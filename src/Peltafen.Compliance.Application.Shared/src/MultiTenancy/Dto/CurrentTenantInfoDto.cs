using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.MultiTenancy.Dto
{
    /// <summary>
    /// The current tenant's own data.
    /// </summary>
    public class CurrentTenantInfoDto : EntityDto
    {
        public string TenancyName { get; set; }

        public string Name { get; set; }
    }
}
