/*
 * One Bancos row of a check, in Cho.CheckOneBancos, joined to its parent by CheckOneId and the
 * CheckOne navigation.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.ChoModule.Entities
{
    [Table("CheckOneBancos", Schema = "Cho")]
    public class CheckOneBancos : Entity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long CheckOneId { get; set; }

        [MaxLength(20)]
        public string CodigoEntidad { get; set; }

        [MaxLength(191)]
        public string NombreEntidad { get; set; }

        [MaxLength(20)]
        public string Periodo { get; set; }

        /// <summary>
        /// MaxLength of 5, so longer Situacion values fail validation.
        /// </summary>
        [MaxLength(5)]
        public string Situacion { get; set; }

        /// <summary>
        /// Monto and DiasAtraso are nullable, so absent values stay null instead of 0.
        /// </summary>
        public decimal? Monto { get; set; }

        public int? DiasAtraso { get; set; }

        // Navigation property
        public CheckOne CheckOne { get; set; }
    }
}
