/*
 * A tenant's soft-deletable Pais row in the Commons schema. It has a required Name, an optional
 * Swift value of up to 50 characters, an integer RiskLevel and two boolean flags. Its Provincia
 * rows are reached through Provincias, matched by Provincia.PaisId.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Commons
{
    [Table("Pais", Schema = "Commons")]
    public class Pais : Entity<long>, IMustHaveTenant, ISoftDelete
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        [MaxLength(128)]
        public string Name { get; set; }

        [MaxLength(50)]
        public string Swift { get; set; }

        public int RiskLevel { get; set; }

        public bool ParaisoFiscal { get; set; }

        public bool PaisNoColaborativoGAFI { get; set; }

        public bool IsDeleted { get; set; }

        public ICollection<Provincia> Provincias { get; set; }
    }
}
