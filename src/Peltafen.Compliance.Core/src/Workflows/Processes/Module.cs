using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Workflows.Processes
{
    /// <summary>
    /// A module of the program that processes belong to (its name shows in the process inbox).
    /// </summary>
    [Table("Module", Schema = "Processes")]
    public class Module : Entity<long>
    {
        [Required]
        [MaxLength(128)]
        public string Name { get; set; }
    }
}
