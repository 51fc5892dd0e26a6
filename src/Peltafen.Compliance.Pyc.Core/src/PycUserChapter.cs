using System.Collections.Generic;
using System.Linq;
using Abp.Domain.Entities;
using Peltafen.Compliance.Documents;

namespace Peltafen.Compliance.Pyc.Core
{
    /// <summary>
    /// A user's reading record of one published version of a chapter, with the user's test: one
    /// UserTest per question of that version.
    /// </summary>
    public class PycUserChapter : Entity<long>
    {
        public PycUserChapter()
        {
        }

        public PycUserChapter(long pycChapterId, long documentDefinitionId, long userId, DocumentStatus documentStatus, IEnumerable<DocumentTestQuestionDefinition> questions)
        {
            PycChapterId = pycChapterId;
            DocumentDefinitionId = documentDefinitionId;
            UserId = userId;
            DocumentStatus = documentStatus;
            UserTests = questions.Select(q => new UserTest { DocumentTestQuestionDefinition = q }).ToList();
        }

        public long PycChapterId { get; set; }

        public long DocumentDefinitionId { get; set; }

        public long UserId { get; set; }

        public DocumentStatus DocumentStatus { get; set; }

        /// <summary>
        /// Set once the user's answers were stored; later submissions store none.
        /// </summary>
        public bool CompleteTest { get; set; }

        public ICollection<UserTest> UserTests { get; set; }
    }
}
