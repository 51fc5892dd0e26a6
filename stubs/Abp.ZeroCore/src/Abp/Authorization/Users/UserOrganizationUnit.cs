// Stand-in for the Abp.ZeroCore package (not served here): a user's membership in an organization unit.
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Abp.Authorization.Users
{
    public class UserOrganizationUnit : CreationAuditedEntity<long>, IMayHaveTenant, ISoftDelete
    {
        public virtual int? TenantId { get; set; }

        public virtual long UserId { get; set; }

        public virtual long OrganizationUnitId { get; set; }

        public virtual bool IsDeleted { get; set; }

        public virtual Abp.Organizations.OrganizationUnit OrganizationUnit { get; set; }

        public UserOrganizationUnit()
        {
        }

        public UserOrganizationUnit(int? tenantId, long userId, long organizationUnitId)
        {
            TenantId = tenantId;
            UserId = userId;
            OrganizationUnitId = organizationUnitId;
        }
    }
}
