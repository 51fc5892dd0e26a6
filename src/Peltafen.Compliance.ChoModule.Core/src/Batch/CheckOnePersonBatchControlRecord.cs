using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Peltafen.Compliance.People;

namespace Peltafen.Compliance.ChoModule.Batch
{
    /// <summary>
    /// A person that failed or was skipped inside one batch run, linked by ControlRecordId.
    /// </summary>
    [Table("CheckOnePersonBatchControlRecord", Schema = "Cho")]
    public class CheckOnePersonBatchControlRecord : Entity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long ControlRecordId { get; set; }

        [Required]
        public long PersonId { get; set; }

        public string FailureReason { get; set; }

        [Required]
        public DateTime CreatedOnUtc { get; set; }

        public Person Person { get; set; }
    }
}
