/*
 * One RelSociedades row of a check, in Cho.CheckOneRelSociedades, joined to its parent through
 * CheckOneId. It has the same columns as CheckOneRelConocidos and CheckOneRelFamiliares, without
 * the Fecha of CheckOneRelaciones.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.ChoModule.Entities
{
    [Table("CheckOneRelSociedades", Schema = "Cho")]
    public class CheckOneRelSociedades : Entity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long CheckOneId { get; set; }

        [MaxLength(50)]
        public string Identificador { get; set; }

        /// <summary>
        /// Nombre allows 150 characters; Identificador and Relacion allow 50.
        /// </summary>
        [MaxLength(150)]
        public string Nombre { get; set; }

        [MaxLength(50)]
        public string Relacion { get; set; }

        // Navigation property
        public CheckOne CheckOne { get; set; }
    }
}
