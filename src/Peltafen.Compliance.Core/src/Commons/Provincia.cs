/*
 * A tenant's soft-deletable Provincia row in the Commons schema. The required PaisId links it to
 * its Pais, which is reachable through the Pais navigation. RiskLevel is a plain integer with no
 * range enforced here.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Commons
{
    [Table("Provincia", Schema = "Commons")]
    public class Provincia : Entity<long>, IMustHaveTenant, ISoftDelete
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long PaisId { get; set; }

        [Required]
        [MaxLength(128)]
        public string Name { get; set; }

        public int RiskLevel { get; set; }

        public bool IsDeleted { get; set; }

        public Pais Pais { get; set; }
    }
}
