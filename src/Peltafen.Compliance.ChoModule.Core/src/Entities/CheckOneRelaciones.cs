/*
 * One Relaciones row of a check, in Cho.CheckOneRelaciones, joined to its parent through
 * CheckOneId. It adds a nullable Fecha to the Identificador, Nombre and Relacion columns of the
 * other Rel tables.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.ChoModule.Entities
{
    [Table("CheckOneRelaciones", Schema = "Cho")]
    public class CheckOneRelaciones : Entity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long CheckOneId { get; set; }

        [MaxLength(50)]
        public string Identificador { get; set; }

        [MaxLength(150)]
        public string Nombre { get; set; }

        [MaxLength(50)]
        public string Relacion { get; set; }

        /// <summary>
        /// Nullable, so a relation row may have no Fecha.
        /// </summary>
        public DateTime? Fecha { get; set; }

        // Navigation property
        public CheckOne CheckOne { get; set; }
    }
}
