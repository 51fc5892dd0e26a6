using System;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Agent
{
    /// <summary>
    /// Filters of the task log: created between From and To, optionally of some tasks only.
    /// </summary>
    public class TaskStatusListInput : PagedAndSortedInputDto
    {
        public DateTime From { get; set; }

        public DateTime To { get; set; }

        public string[] TaskFriendlyNames { get; set; }
    }
}
