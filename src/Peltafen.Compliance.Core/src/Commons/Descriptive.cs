using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Commons
{
    /// <summary>
    /// One value of a descriptive (lookup) table; the tables share one store and are told apart by
    /// PartitionKey (e.g. "People.Sexo").
    /// </summary>
    [Table("Descriptive", Schema = "Commons")]
    public class Descriptive : Entity<long>, IMustHaveTenant, ISoftDelete
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        [MaxLength(128)]
        public string PartitionKey { get; set; }

        [Required]
        [MaxLength(256)]
        public string Description { get; set; }

        public int RiskLevel { get; set; }

        public bool IsDeleted { get; set; }
    }
}
