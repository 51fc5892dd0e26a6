/*
 * Carries one execution of a control to and from the application layer. Each relation appears
 * twice: as a raw key (an *Id string or long) and as an expanded object of DTO type (Control,
 * AsignadoOU, NotaPlanificacion and the rest), which the service fills when it loads the related
 * record. SystemLogs lists this execution's log entries.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.Organizations.Dto;
using Peltafen.Compliance.RoModule.Parametrization;
using Peltafen.Compliance.RoModule.Universal;

namespace Peltafen.Compliance.RoModule.Operational
{
    /// <summary>
    /// Inherits a string Id from EntityDto&lt;string&gt;, so execution keys are strings, not
    /// numbers.
    /// </summary>
    public class RoControlEjecucionDto : EntityDto<string> // Id
    {
        public string ControlId { get; set; } // external
        /// <summary>
        /// Both point to other records of this same type, so a caller can step backward or forward
        /// through a sequence of executions from any one of them.
        /// </summary>
        public string PrevEjecutionId { get; set; } // external (self-reference)
        public string NextEjecutionId { get; set; } // external (self-reference)
        public DateTime CreatedOnUtc { get; set; }
        public long CreatedByUserId { get; set; } // external
        public long? AsignadoOUId { get; set; } // external
        public long? AsignadoUserId { get; set; } // external
        /// <summary>
        /// NotaPlanificacionId and ComentarioEjecucionId are keys to long-text records. Their
        /// content arrives in NotaPlanificacion and ComentarioEjecucion when loaded.
        /// </summary>
        public string NotaPlanificacionId { get; set; } // internal -> RoClobDataDto
        public DateTime? FechaInicioProgramada { get; set; }
        public DateTime? FechaFinalProgramada { get; set; }
        public DateTime? FechaEjecucionUtc { get; set; }
        public long? EjecutorUserId { get; set; } // external
        public RoEfectividad Efectividad { get; set; }
        public string ComentarioEjecucionId { get; set; } // internal -> RoClobDataDto
        public string WorkflowInstanceId { get; set; } // external -> Workflow
        public string OutPlanDeAccionId { get; set; } // internal -> RoPlanDeAccion
        public string InPlanDeAccionId { get; set; } // internal -> RoPlanDeAccion
        public RoControlDto Control { get; set; } // external -> RoControl
        public UserListDto CreatedByUser { get; set; } // external
        public OrganizationUnitDto AsignadoOU { get; set; } // external
        public UserListDto AsignadoUser { get; set; } // external
        public UserListDto EjecutorUser { get; set; } // external
        public RoClobDataDto NotaPlanificacion { get; set; } // internal
        public RoClobDataDto ComentarioEjecucion { get; set; } // internal
        public ICollection<RoControlEjecucionSystemLogDto> SystemLogs { get; set; } // internal
    }
}
