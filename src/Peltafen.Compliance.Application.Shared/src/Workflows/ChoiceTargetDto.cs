/*
 * Links a choice, by id, to a step it can lead to, with audit fields.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Workflows
{
    public class ChoiceTargetDto : AuditedEntityDto<string>
    {
        public string ChoiceId { get; set; }
        public string TargetStepId { get; set; }
    }
}
