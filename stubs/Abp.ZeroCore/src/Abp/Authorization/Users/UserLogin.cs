// Stand-in for the Abp.ZeroCore package (not served here): an external log-in of a user (table only).
using Abp.Domain.Entities;

namespace Abp.Authorization.Users
{
    public class UserLogin : Entity<long>, IMayHaveTenant
    {
        public virtual int? TenantId { get; set; }

        public virtual long UserId { get; set; }

        public virtual string LoginProvider { get; set; }

        public virtual string ProviderKey { get; set; }
    }
}
