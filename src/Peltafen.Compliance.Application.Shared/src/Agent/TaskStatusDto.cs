/*
 * Carries one row of the task log to callers; its string Id comes from EntityDto<string>.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Agent
{
    /// <summary>
    /// One background task as recorded in the task log.
    /// </summary>
    public class TaskStatusDto : EntityDto<string>
    {
        public int TenantId { get; set; }

        public string TaskName { get; set; }

        public string TaskFriendlyName { get; set; }

        public long UserId { get; set; }

        public TaskState State { get; set; }

        public string StatusText { get; set; }

        public string JobId { get; set; }

        public System.DateTime CreatedOnUtc { get; set; }

        public System.DateTime? StartedOnUtc { get; set; }

        /// <summary>
        /// Null while the task has no end time.
        /// </summary>
        public System.DateTime? EnddedOnUtc { get; set; }

        /// <summary>
        /// Whether the task can be cancelled.
        /// </summary>
        public bool Cancellable { get; set; }

        /// <summary>
        /// Whether a cancellation has already been asked for.
        /// </summary>
        public bool CancellationRequested { get; set; }
    }
}
