/*
 * Links a workflow, by id, to an organization unit, with the unit's DTO and audit fields.
 */
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Organizations.Dto;

namespace Peltafen.Compliance.Workflows
{
    public class WorkflowDefinitionOUDto : AuditedEntityDto<string>
    {
        public string WorkflowId { get; set; }
        public long OrganizationUnitId { get; set; }
        public OrganizationUnitDto OrganizationUnit { get; set; }
    }
}
