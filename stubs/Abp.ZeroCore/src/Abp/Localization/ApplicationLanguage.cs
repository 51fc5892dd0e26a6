// Stand-in for the Abp.ZeroCore package (not served here): Abp.Localization.ApplicationLanguage, a
// language offered by the host or a tenant.
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Abp.Localization
{
    public class ApplicationLanguage : FullAuditedEntity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string Icon { get; set; }

        public bool IsDisabled { get; set; }
    }
}
