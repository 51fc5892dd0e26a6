using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Documents
{
    /// <summary>
    /// Distributes a document definition (DocumentId) to the users of one level.
    /// </summary>
    [Table("DocumentDistributionLevel", Schema = "Documents")]
    public class DocumentDistributionLevel : Entity<long>
    {
        public DocumentDistributionLevel(long documentId, long levelId)
        {
            DocumentId = documentId;
            LevelId = levelId;
        }

        public long DocumentId { get; set; }

        public long LevelId { get; set; }
    }
}
