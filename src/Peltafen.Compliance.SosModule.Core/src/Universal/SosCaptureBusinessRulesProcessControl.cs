using Abp.Domain.Entities;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Peltafen.Compliance.People;

namespace Peltafen.Compliance.SosModule.Universal
{
    /// <summary>
    /// One captured operation waiting for (or going through) the business rules; rows are claimed
    /// by an execution through ExecutionId and removed once both rule stages ran.
    /// </summary>
    [Table("CaptureBusinessRulesProcessControl", Schema = "Sos")]
    public class SosCaptureBusinessRulesProcessControl : Entity<string>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public DateTime CreationTime { get; set; }

        [Required]
        [MaxLength(128)]
        public string OperationId { get; set; }

        [MaxLength(64)]
        public string OperationTableName { get; set; }

        [Required]
        [MaxLength(128)]
        public string BusinessRulesIdentifier { get; set; }

        [Required]
        public bool BusinessRules0 { get; set; }

        [Required]
        public bool BusinessRules1 { get; set; }

        [Required]
        public long PersonId { get; set; }

        public int? EmpresaPersonaId { get; set; }

        public int? SucursalPersonaId { get; set; }

        public int? EmpresaOperacionId { get; set; }

        public int? SucursalOperacionId { get; set; }

        [MaxLength(128)]
        public string ExecutionId { get; set; }

        /// <summary>
        /// Read from the person when a risk matrix is configured; not a column of this table.
        /// </summary>
        [NotMapped]
        public PersonType PersonType { get; set; }

        /// <summary>
        /// Id of the person's customer row, read with PersonType; not a column of this table.
        /// </summary>
        [NotMapped]
        public long? CustomerId { get; set; }
    }
}
