using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Documents
{
    /// <summary>
    /// Distributes a document definition (DocumentId) to the users of one organization unit.
    /// </summary>
    [Table("DocumentDistributionOu", Schema = "Documents")]
    public class DocumentDistributionOu : Entity<long>
    {
        public DocumentDistributionOu(long documentId, long ouId)
        {
            DocumentId = documentId;
            OuId = ouId;
        }

        public long DocumentId { get; set; }

        public long OuId { get; set; }
    }
}
