using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Peltafen.Compliance.People.Customers;
using Peltafen.Compliance.People.Suppliers;

namespace Peltafen.Compliance.RiskMatrix.Parametrization
{
    /// <summary>
    /// A tenant's risk matrix: the entity kind it evaluates, the four upper thresholds of the risk
    /// levels and its concepts, kept as one serialized collection.
    /// </summary>
    [Table("MatrixConfiguration", Schema = "RM")]
    public class MatrixConfiguration : FullAuditedEntity<long>, IMustHaveTenant
    {
        public int TenantId { get; set; }

        [Required]
        [MaxLength(100)]
        public string Name { get; set; }

        public MatrixTargetEntity TargetEntity { get; set; }

        public bool SetEntityIGR { get; set; }

        public int RiskLevel1 { get; set; }

        public int RiskLevel2 { get; set; }

        public int RiskLevel3 { get; set; }

        public int RiskLevel4 { get; set; }

        public string Documentation { get; set; }

        [Required]
        public string SerializedConcepts { get; set; }

        /// <summary>
        /// The entity class the matrix evaluates: Customer or Supplier, per TargetEntity.
        /// </summary>
        [NotMapped]
        public Type BaseEntityType => TargetEntity == MatrixTargetEntity.Customer ? typeof(Customer) : typeof(Supplier);
    }
}
