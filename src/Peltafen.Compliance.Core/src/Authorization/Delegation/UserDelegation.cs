using System;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Peltafen.Compliance.Authorization.Delegation
{
    /// <summary>
    /// A user's account delegated to another user for a period, as CustomDtoMapper maps it from
    /// CreateUserDelegationDto.
    /// </summary>
    public class UserDelegation : FullAuditedEntity<long>, IMayHaveTenant
    {
        public long SourceUserId { get; set; }

        public long TargetUserId { get; set; }

        public int? TenantId { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }
    }
}
