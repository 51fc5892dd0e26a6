using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Workflows.Processes
{
    /// <summary>
    /// A user who opened a process instance destination.
    /// </summary>
    [Table("ProcessInstanceDestinationUserOpened", Schema = "Processes")]
    public class ProcessInstanceDestinationUserOpened : Entity<long>
    {
        public long ProcessInstanceDestinationId { get; set; }

        public long OpenedUserId { get; set; }
    }
}
