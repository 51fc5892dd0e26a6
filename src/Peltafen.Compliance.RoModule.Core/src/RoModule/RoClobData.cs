using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.RoModule
{
    /// <summary>
    /// A large text stored apart from its owner, which points to it by its string Id.
    /// </summary>
    [Table("ClobData", Schema = Consts.SchemaName)]
    public class RoClobData : Entity<string>
    {
        [Required]
        public int TenantId { get; set; }

        public string Data { get; set; }

        /// <summary>
        /// Creates a new text for the tenant with an id of the form "&lt;guid&gt;@&lt;tenantId&gt;".
        /// </summary>
        public static RoClobData CreateNew(int tenantId, string data)
        {
            return new RoClobData
            {
                Id = $"{Guid.NewGuid()}@{tenantId}",
                TenantId = tenantId,
                Data = data
            };
        }
    }
}
