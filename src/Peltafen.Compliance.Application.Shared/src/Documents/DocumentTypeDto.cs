/*
 * Audited transfer object for a document type, holding its settings and the users attached to it
 * in three roles.
 */
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Documents.Dto;

namespace Peltafen.Compliance.Documents
{
    public class DocumentTypeDto : FullAuditedEntityDto<long>
    {
        public virtual int? TenantId { get; set; }

        public virtual string Name { get; set; }

        public virtual bool IsValidationDouble { get; set; }

        public virtual List<UserDocumentTypeDto> UsersEditors { get; set; }

        public virtual List<UserDocumentTypeDto> UsersPublishers { get; set; }

        public virtual List<UserDocumentTypeDto> UsersValidators { get; set; }

        public virtual string Description { get; set; }

        public virtual bool? UseAsDefaultInNewTenants { get; set; }

        /// <summary>
        /// The constructor creates all three user lists empty, so callers can add to them without a
        /// null check; a setter can still replace them with null.
        /// </summary>
        public DocumentTypeDto()
        {
            UsersEditors = new List<UserDocumentTypeDto>();
            UsersPublishers = new List<UserDocumentTypeDto>();
            UsersValidators = new List<UserDocumentTypeDto>();
        }




    }
}
