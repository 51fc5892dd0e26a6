/*
 * One activity row of a check, in table Cho.CheckOneActividades. CheckOneId and the CheckOne
 * navigation form the foreign key by EF naming convention.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.ChoModule.Entities
{
    [Table("CheckOneActividades", Schema = "Cho")]
    public class CheckOneActividades : Entity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long CheckOneId { get; set; }

        [MaxLength(50)]
        public string CodClae { get; set; }

        public string Descripcion { get; set; }

        public DateTime? FechaInicio { get; set; }

        /// <summary>
        /// Lowercase name; EF uses the property name as the column name by default.
        /// </summary>
        [MaxLength(50)]
        public string principal { get; set; }

        // Navigation property
        public CheckOne CheckOne { get; set; }
    }
}
