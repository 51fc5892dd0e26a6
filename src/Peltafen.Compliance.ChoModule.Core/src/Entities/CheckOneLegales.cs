/*
 * One Legales row of a check, in Cho.CheckOneLegales, joined to its parent through CheckOneId and
 * the CheckOne navigation.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.ChoModule.Entities
{
    [Table("CheckOneLegales", Schema = "Cho")]
    public class CheckOneLegales : Entity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long CheckOneId { get; set; }

        public string NombreCausa { get; set; }

        /// <summary>
        /// CUIT, Nombre, Expediente, Juzgado and Secreto each have their own MaxLength, so longer
        /// values fail validation, while NombreCausa is unbounded.
        /// </summary>
        [MaxLength(20)]
        public string CUIT { get; set; }

        [MaxLength(50)]
        public string Nombre { get; set; }

        [MaxLength(50)]
        public string Expediente { get; set; }

        [MaxLength(50)]
        public string Juzgado { get; set; }

        [MaxLength(50)]
        public string Secreto { get; set; }

        /// <summary>
        /// Nullable date; it is null when absent.
        /// </summary>
        public DateTime? FechaCausa { get; set; }

        // Navigation property
        public CheckOne CheckOne { get; set; }
    }

}
