using System.Collections.Generic;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Documents;

namespace Peltafen.Compliance.Pyc.Application.Shared.Dto
{
    /// <summary>
    /// A chapter of a group: its working document version (ActualDocumentDefinition), its published
    /// one, its document type with the users allowed on it, and the users' reading records.
    /// </summary>
    public class PycChapterDto : EntityDto<long>
    {
        public long PycGroupId { get; set; }

        public int ChapterSequence { get; set; }

        public DocumentDefinitionDto ActualDocumentDefinition { get; set; }

        public DocumentDefinitionDto PublishedDocumentDefinition { get; set; }

        public DocumentTypeDto DocumentType { get; set; }

        public List<PycUserChapterDto> UserPublishedChapterRelationship { get; set; }

        /// <summary>
        /// Number of users who finalized the reading of the published version.
        /// </summary>
        public int UsersWhoConfirmedReading { get; set; }

        public DocumentStatus Status { get; set; }

        public string StatusNameTranslated { get; set; }
    }
}
