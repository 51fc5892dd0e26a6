// Stand-in for the Abp.ZeroCore package (not served here): the generic role entity that the project's Role derives from.
using Abp.Authorization.Users;

namespace Abp.Authorization.Roles
{
    public abstract class AbpRole<TUser> : AbpRoleBase
        where TUser : AbpUser<TUser>
    {
        public virtual string NormalizedName { get; set; }

        protected AbpRole()
        {
        }

        protected AbpRole(int? tenantId, string name, string displayName)
            : base(tenantId, name, displayName)
        {
            SetNormalizedName();
        }

        public virtual void SetNormalizedName()
        {
            NormalizedName = Name?.ToUpperInvariant();
        }
    }
}
