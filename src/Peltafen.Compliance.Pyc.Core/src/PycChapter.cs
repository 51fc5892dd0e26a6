using System.Collections.Generic;
using Abp.Domain.Entities.Auditing;
using Peltafen.Compliance.Documents;

namespace Peltafen.Compliance.Pyc.Core
{
    /// <summary>
    /// A chapter of a group. Its text is a document of its own document type: the working version
    /// is ActualDocumentDefinition, the one readers see is PublishedDocumentDefinition. Each publish
    /// gives every user of the tenant a reading record (UserPublishedChapterRelationship).
    /// </summary>
    public class PycChapter : FullAuditedEntity<long>
    {
        public PycChapter()
        {
        }

        public PycChapter(long pycGroupId, int chapterSequence, DocumentType documentType, DocumentDefinition actualDocumentDefinition)
        {
            PycGroupId = pycGroupId;
            ChapterSequence = chapterSequence;
            DocumentType = documentType;
            DocumentTypeId = documentType.Id;
            ActualDocumentDefinition = actualDocumentDefinition;
            ActualDocumentDefinitionId = actualDocumentDefinition.Id;
        }

        public long PycGroupId { get; set; }

        public int ChapterSequence { get; set; }

        public long DocumentTypeId { get; set; }

        public long ActualDocumentDefinitionId { get; set; }

        public DocumentType DocumentType { get; set; }

        public DocumentDefinition ActualDocumentDefinition { get; set; }

        public DocumentDefinition PublishedDocumentDefinition { get; set; }

        public ICollection<PycUserChapter> UserPublishedChapterRelationship { get; set; }
    }
}
