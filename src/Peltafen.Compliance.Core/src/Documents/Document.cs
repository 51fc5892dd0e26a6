/*
 * A per-user reader copy of a document definition, created by DocumentManager.PublishDocument with
 * status Published and one UserTest for each test question. ReadDocument can later mark it
 * Successfull with CompleteTest set when the definition has no test.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Documents
{
    /// <summary>
    /// One user's reading of a document definition, with the user's test.
    /// </summary>
    [Table("Document", Schema = "Documents")]
    public class Document : Entity<long>, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public long DocumentDefinitionId { get; set; }

        public long UserId { get; set; }

        public DocumentStatus Status { get; set; }

        public bool CompleteTest { get; set; }

        public DocumentDefinition DocumentDefinition { get; set; }

        public ICollection<UserTest> UserTests { get; set; }
    }
}
