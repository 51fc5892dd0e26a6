/*
 * A workflow definition with audit fields: its name, state and initial step id.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Workflows
{
    public class WorkflowDefinitionDto : AuditedEntityDto<string>
    {
        public string Name { get; set; }
        public DefinitionState State { get; set; }
        public string InitialStepId { get; set; }
    }
}
