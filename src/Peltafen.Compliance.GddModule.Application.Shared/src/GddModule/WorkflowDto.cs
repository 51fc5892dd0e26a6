using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// The workflow of a process of a company, with its steps.
    /// </summary>
    public class WorkflowDto : EntityDto
    {
        public int EmpresaId { get; set; }

        public string Proceso { get; set; }

        public List<WorkflowPasoDto> WorkflowPasos { get; set; }
    }
}
