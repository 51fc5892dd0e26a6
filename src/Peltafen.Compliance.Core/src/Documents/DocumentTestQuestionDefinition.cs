using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Documents
{
    /// <summary>
    /// A test question of a document definition (DocumentId), with its possible answers.
    /// </summary>
    [Table("DocumentTestQuestionDefinition", Schema = "Documents")]
    public class DocumentTestQuestionDefinition : Entity<long>
    {
        [Required]
        public string Question { get; set; }

        public long DocumentId { get; set; }

        public ICollection<DocumentTestAnswerDefinition> Answers { get; set; }
    }
}
