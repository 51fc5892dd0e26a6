using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// A step of a workflow.
    /// </summary>
    public class WorkflowPasoDto : EntityDto
    {
    }
}
