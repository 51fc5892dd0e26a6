/*
 * Records one move of a due diligence process from PrevState to NextState, with a comment.
 * Creation audit fields come from the base class.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.People.DueDilligence
{
    public class DueDilligenceProcessStepDto : CreationAuditedEntityDto<long>
    {
        public long DueDilligenceProcessId { get; set; }
        public DueDilligenceProcessState PrevState { get; set; }
        public DueDilligenceProcessState NextState { get; set; }
        public string Comment  { get; set; }
    }
}
