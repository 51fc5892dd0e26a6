// Stand-in for the Abp.ZeroCore package (not served here): the base role entity.
using System.Collections.Generic;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Abp.Authorization.Roles
{
    public abstract class AbpRoleBase : FullAuditedEntity<int>, IMayHaveTenant
    {
        public virtual int? TenantId { get; set; }

        /// <summary>Unique name of the role within its tenant.</summary>
        public virtual string Name { get; set; }

        public virtual string DisplayName { get; set; }

        /// <summary>Static roles are defined in code (IAbpZeroConfig.RoleManagement.StaticRoles).</summary>
        public virtual bool IsStatic { get; set; }

        /// <summary>Default roles are given to new users.</summary>
        public virtual bool IsDefault { get; set; }

        public virtual ICollection<RolePermissionSetting> Permissions { get; set; }

        protected AbpRoleBase()
        {
        }

        protected AbpRoleBase(int? tenantId, string name, string displayName)
        {
            TenantId = tenantId;
            Name = name;
            DisplayName = displayName;
        }
    }
}
