// Stand-in for the Abp.ZeroCore package (not served here): a token stored for a user (table only).
using System;
using Abp.Domain.Entities;

namespace Abp.Authorization.Users
{
    public class UserToken : Entity<long>, IMayHaveTenant
    {
        public virtual int? TenantId { get; set; }

        public virtual long UserId { get; set; }

        public virtual string LoginProvider { get; set; }

        public virtual string Name { get; set; }

        public virtual string Value { get; set; }

        public virtual DateTime? ExpireDate { get; set; }
    }
}
