// Stand-in for the Abp.ZeroCore package (not served here): the record of one log-in attempt, written by the log-in manager.
using System;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Abp.Authorization.Users
{
    public class UserLoginAttempt : Entity<long>, IHasCreationTime, IMayHaveTenant
    {
        public virtual int? TenantId { get; set; }

        public virtual string UserNameOrEmailAddress { get; set; }

        public virtual AbpLoginResultType Result { get; set; }

        public virtual DateTime CreationTime { get; set; }

        public UserLoginAttempt()
        {
            CreationTime = Timing.Clock.Now;
        }
    }
}
