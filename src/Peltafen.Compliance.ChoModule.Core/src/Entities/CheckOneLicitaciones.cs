/*
 * One Licitaciones row of a check, in Cho.CheckOneLicitaciones, joined to its parent through
 * CheckOneId. It shares the Fuente, Url, FechaNovedad and Precision columns of CheckOnePEP but has
 * no Cargo.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.ChoModule.Entities
{
    [Table("CheckOneLicitaciones", Schema = "Cho")]
    public class CheckOneLicitaciones : Entity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long CheckOneId { get; set; }

        [MaxLength(50)]
        public string Fuente { get; set; }

        public string Url { get; set; }

        public DateTime? FechaNovedad { get; set; }


        public decimal? Precision { get; set; }

        public CheckOne CheckOne { get; set; }
    }
}
