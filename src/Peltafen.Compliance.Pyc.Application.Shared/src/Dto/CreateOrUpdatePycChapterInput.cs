using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Peltafen.Compliance.Documents.Dto;

namespace Peltafen.Compliance.Pyc.Application.Shared.Dto
{
    /// <summary>
    /// Creates a chapter (Id 0) with its document type and first document version, or updates one;
    /// ChapterPermissions replace the users allowed on the chapter's document type.
    /// </summary>
    public class CreateOrUpdatePycChapterInput
    {
        public long Id { get; set; }

        public long PycGroupId { get; set; }

        public int ChapterSequence { get; set; }

        [Required]
        public string Name { get; set; }

        public string Descripcion { get; set; }

        public DateTime EffectiveDate { get; set; }

        public string Lang { get; set; } = "es";

        public List<UserDocumentTypeDto> ChapterPermissions { get; set; }
    }
}
