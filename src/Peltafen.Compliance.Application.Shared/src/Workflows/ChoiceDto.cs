/*
 * A workflow choice with its string Id and audit fields, the step it belongs to and its target
 * steps.
 */
using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Workflows
{
    public class ChoiceDto : AuditedEntityDto<string>
    {
        public string StepId { get; set; }
        public string Name { get; set; }
        public ICollection<ChoiceTargetDto> Targets { get; set; }
    }
}
