/*
 * One log entry for a risk map evaluation. It has a long Id, the inherited creation time and
 * creator id, the raw log text and the expanded creator.
 */
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Authorization.Users.Dto;

namespace Peltafen.Compliance.RoModule.Operational
{
    public class RoRiskMapEvaluationSystemLogDto : CreationAuditedEntityDto<long> // Id
    {
        public string EvaluationId { get; set; } // external
        public string LogData { get; set; }
        public UserListDto CreatorUser { get; set; } // external
    }
}
