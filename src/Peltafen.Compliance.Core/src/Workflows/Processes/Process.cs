using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Workflows.Processes
{
    /// <summary>
    /// A process of a module, defined by its JSON definition; each run of it is a ProcessInstance.
    /// </summary>
    [Table("Process", Schema = "Processes")]
    public class Process : Entity<long>, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        [Required]
        [MaxLength(256)]
        public string Name { get; set; }

        public string DefinitionJson { get; set; }

        public long ModuleId { get; set; }

        public ICollection<ProcessInstance> ProcessInstances { get; set; }
    }
}
