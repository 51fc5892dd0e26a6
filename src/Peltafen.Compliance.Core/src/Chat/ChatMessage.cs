using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Peltafen.Compliance.Chat
{
    /// <summary>
    /// A chat message between two users, as CustomDtoMapper maps it to its DTOs.
    /// </summary>
    public class ChatMessage : CreationAuditedEntity<long>, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public long UserId { get; set; }

        public long TargetUserId { get; set; }

        public int? TargetTenantId { get; set; }

        public string Message { get; set; }
    }
}
