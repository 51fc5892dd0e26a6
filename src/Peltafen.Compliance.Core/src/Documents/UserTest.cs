using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Documents
{
    /// <summary>
    /// One question of a user's test, with the answers the user chose.
    /// </summary>
    [Table("UserTest", Schema = "Documents")]
    public class UserTest : Entity<long>
    {
        public long DocumentTestQuestionDefinitionId { get; set; }

        public bool? GotItRight { get; set; }

        public DocumentTestQuestionDefinition DocumentTestQuestionDefinition { get; set; }

        public ICollection<UserTestAnswerSelected> AnwsersSelected { get; set; }
    }
}
