/*
 * A tenant's soft-deletable Empresa row in the Commons schema. It has a required Name and an
 * optional Code and Identification, each length-limited, and its Sucursal rows are reached through
 * Sucursales, matched by Sucursal.EmpresaId.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Commons
{
    [Table("Empresa", Schema = "Commons")]
    public class Empresa : Entity, IMustHaveTenant, ISoftDelete
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        [MaxLength(256)]
        public string Name { get; set; }

        [MaxLength(50)]
        public string Code { get; set; }

        [MaxLength(128)]
        public string Identification { get; set; }

        public bool IsDeleted { get; set; }

        public ICollection<Sucursal> Sucursales { get; set; }
    }
}
