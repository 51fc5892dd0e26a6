/*
 * A workflow step with audit fields: its treating unit, an optional expiry in days, a postponement
 * flag, a procedure, an assignment option and a job priority.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Workflows
{
    public class StepDto : AuditedEntityDto<string>
    {
        public string WorkflowId { get; set; }
        public string Name { get; set; }
        public long OUTratamientoId { get; set; }
        public int? DaysToExpiration { get; set; }
        public bool CanBePosponed { get; set; }
        public string Procedure { get; set; }
        public JobAssignOption AssignOption { get; set; }
        public JobPriority JobPriority { get; set; }
    }
}
