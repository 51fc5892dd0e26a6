// Stand-in for the Abp.ZeroCore package (not served here): the generic tenant entity that the project's Tenant derives from.
using Abp.Application.Editions;
using Abp.Authorization.Users;

namespace Abp.MultiTenancy
{
    public abstract class AbpTenant<TUser> : AbpTenantBase
        where TUser : AbpUserBase
    {
        public virtual int? EditionId { get; set; }

        public virtual Edition Edition { get; set; }

        protected AbpTenant()
        {
            IsActive = true;
        }

        protected AbpTenant(string tenancyName, string name)
            : this()
        {
            TenancyName = tenancyName;
            Name = name;
        }
    }
}
