using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Agent
{
    /// <summary>
    /// A page of the task log, with every task name that can be filtered on.
    /// </summary>
    public class TaskStatusListOutput
    {
        public PagedResultDto<TaskStatusDto> Items { get; set; }

        public string[] TaskFriendlyNames { get; set; }
    }
}
