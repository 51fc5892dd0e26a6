using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Data.Capture
{
    /// <summary>
    /// One input value of an imported column mapped to one of the column's options (Value), kept
    /// per tenant and repository.
    /// </summary>
    [Table("RepositoryColumnOptionsMappings", Schema = "dbo")]
    public class RepositoryColumnOptionsMappings : Entity<long>, IMustHaveTenant
    {
        public int TenantId { get; set; }

        [Required]
        [MaxLength(256)]
        public string RepositoryName { get; set; }

        [Required]
        [MaxLength(256)]
        public string ColumnName { get; set; }

        [MaxLength(256)]
        public string Value { get; set; }

        [MaxLength(256)]
        public string InputValue { get; set; }
    }
}
