/*
 * One Quiebras row of a check, in Cho.CheckOneQuiebras, joined to its parent through CheckOneId
 * and the CheckOne navigation.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.ChoModule.Entities
{
    [Table("CheckOneQuiebras", Schema = "Cho")]
    public class CheckOneQuiebras : Entity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long CheckOneId { get; set; }

        public DateTime? Fecha { get; set; }

        [MaxLength(50)]
        public string Provincia { get; set; }

        [MaxLength(50)]
        public string Rol { get; set; }

        /// <summary>
        /// Texto is unbounded; Provincia and Rol are capped at 50 characters, and Fecha may be
        /// null.
        /// </summary>
        public string Texto { get; set; }
        

        // Navigation property
        public CheckOne CheckOne { get; set; }
    }

}
