// Stand-in for the Abp.ZeroCore package (not served here): the base tenant entity.
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Abp.MultiTenancy
{
    public abstract class AbpTenantBase : FullAuditedEntity<int>, IPassivable
    {
        public const string DefaultTenantName = "Default";

        /// <summary>Unique name of the tenant, used to pick it at log-in.</summary>
        public virtual string TenancyName { get; set; }

        public virtual string Name { get; set; }

        /// <summary>Encrypted connection string of the tenant's own database; empty for the host database.</summary>
        public virtual string ConnectionString { get; set; }

        public virtual bool IsActive { get; set; }
    }
}
