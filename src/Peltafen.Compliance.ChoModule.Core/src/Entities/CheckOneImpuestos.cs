/*
 * One Impuestos row of a check, in Cho.CheckOneImpuestos, joined to its parent through CheckOneId.
 * The parent also keeps a separate Impuestos string and an ImpuestosCant count.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.ChoModule.Entities
{
    [Table("CheckOneImpuestos", Schema = "Cho")]
    public class CheckOneImpuestos : Entity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long CheckOneId { get; set; }

        [MaxLength(50)]
        public string CodigoImpuesto { get; set; }

        public string NombreImpuesto { get; set; }

        /// <summary>
        /// Nullable, so a row can lack FechaInscripcion.
        /// </summary>
        public DateTime? FechaInscripcion { get; set; }

        [MaxLength(50)]
        public string Estado { get; set; }

        // Navigation property
        public CheckOne CheckOne { get; set; }
    }
}
