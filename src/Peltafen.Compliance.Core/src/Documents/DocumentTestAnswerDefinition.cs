/*
 * One possible answer to a test question, kept in the Documents schema; IsCorrect marks whether
 * picking it counts as right.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Documents
{
    [Table("DocumentTestAnswerDefinition", Schema = "Documents")]
    public class DocumentTestAnswerDefinition : Entity<long>
    {
        /// <summary>
        /// Required, so the answer text cannot be null.
        /// </summary>
        [Required]
        public string Answer { get; set; }

        public long QuestionId { get; set; }

        public bool IsCorrect { get; set; }
    }
}
