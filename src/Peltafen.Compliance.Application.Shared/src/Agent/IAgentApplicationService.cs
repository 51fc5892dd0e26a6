/*
 * Declares the agent application service, which lists task status for the UI and accepts requests
 * to cancel a job.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Agent
{
    public interface IAgentApplicationService : IApplicationService
    {
        Task<TaskStatusListOutput> GetTaskStatusForUIList(TaskStatusListInput input);
        /// <summary>
        /// The job is identified by a string id wrapped in EntityDto&lt;string&gt;.
        /// </summary>
        Task RequestJobCancellation(EntityDto<string> input);
    }
}
