using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Peltafen.Compliance.RiskMatrix.Operational
{
    /// <summary>
    /// A risk assessment that a user asked for from a service method (RM.UserRequestHistory):
    /// which matrix, for which person, customer or supplier, and from where.
    /// </summary>
    [Table("UserRequestHistory", Schema = "RM")]
    public class UserRequestHistory : CreationAuditedEntity<long>, IMustHaveTenant
    {
        public int TenantId { get; set; }

        public long MatrixId { get; set; }

        public long PersonId { get; set; }

        public long? CustomerId { get; set; }

        public long? SupplierId { get; set; }

        [MaxLength(128)]
        public string MethodName { get; set; }

        [MaxLength(256)]
        public string ServiceName { get; set; }
    }
}
