using System;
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

        public string State { get; set; }

        public string StatusText { get; set; }

        public string JobId { get; set; }

        public bool Cancellable { get; set; }

        public bool CancellationRequested { get; set; }

        public DateTime CreatedOnUtc { get; set; }

        public DateTime? StartedOnUtc { get; set; }

        public DateTime? EnddedOnUtc { get; set; }
    }
}
