using Abp.Application.Services.Dto;
using Peltafen.Compliance.Organizations.Dto;

namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// A step of a workflow and the organization unit that handles it.
    /// </summary>
    public class WorkflowPasoDto : EntityDto
    {
        public int WorkflowId { get; set; }

        public string Paso { get; set; }

        public int? PasoAnteriorId { get; set; }

        public long OUTratamientoId { get; set; }

        public OrganizationUnitDto OUTratamiento { get; set; }
    }
}
