/*
 * One log entry for a control execution. It has a long Id and the creation time and creator id
 * inherited from CreationAuditedEntityDto; CreatorUser expands that creator.
 */
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Authorization.Users.Dto;

namespace Peltafen.Compliance.RoModule.Operational
{
    public class RoControlEjecucionSystemLogDto : CreationAuditedEntityDto<long> // Id
    {
        public string ControlEjecucionId { get; set; } // external
        public string LogData { get; set; }
        public UserListDto CreatorUser { get; set; } // external
    }
}
