/*
 * One RelConocidos row of a check, in Cho.CheckOneRelConocidos, joined to its parent through
 * CheckOneId. It has the same columns as CheckOneRelFamiliares and CheckOneRelSociedades, without
 * the Fecha of CheckOneRelaciones.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.ChoModule.Entities
{
    [Table("CheckOneRelConocidos", Schema = "Cho")]
    public class CheckOneRelConocidos : Entity<long>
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
