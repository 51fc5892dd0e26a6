using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Agent
{
    /// <summary>
    /// One background task as recorded in the task log.
    /// </summary>
    public class TaskStatusDto : EntityDto<string>
    {
    }
}
