/*
 * Links one question of a user's test to one answer the user picked; several rows record several
 * picked answers.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Documents
{
    [Table("UserTestAnswerSelected", Schema = "Documents")]
    public class UserTestAnswerSelected : Entity<long>
    {
        public long UserTestId { get; set; }

        public long AnswerSelectedId { get; set; }

        public UserTest UserTest { get; set; }

        public DocumentTestAnswerDefinition AnswerSelected { get; set; }
    }
}
