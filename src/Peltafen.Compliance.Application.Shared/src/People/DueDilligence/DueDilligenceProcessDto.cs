/*
 * Returns a due diligence process with its current state, that state's optional expiration, its
 * origin kind as text and the state-change steps recorded for it.
 */
using System;
using Abp.Application.Services.Dto;
using System.Collections.Generic;

namespace Peltafen.Compliance.People.DueDilligence
{
    public class DueDilligenceProcessDto : AuditedEntityDto<long>
    {
        public string OriginKind { get; set; }
        public DueDilligenceProcessState CurrentState  { get; set; }
        public DateTime? CurrentStateExpiration { get; set; }
        
        public ICollection<DueDilligenceProcessStepDto> Steps { get; set; }
    }
}
