using Abp.Application.Services.Dto;
using System;

namespace Peltafen.Compliance.Documents
{
    /// <summary>
    /// Definition of a document with its version, workflow status, editor and read counts, and the
    /// users and dates of the last edit, publish and validation.
    /// </summary>
    public class DocumentDefinitionDto : EntityDto<long>
    {

        public virtual string Name { get; set; }
        /// <summary>
        /// Version number; NewDocumentVersionInputDto asks for a new one.
        /// </summary>
        public virtual long Version { get; set; }
        public virtual string Description { get; set; }
        /// <summary>
        /// int here while CreateOrUpdateDocumentInput uses long for TypeId, so a type id above
        /// int.MaxValue cannot be carried by this DTO.
        /// </summary>
        public virtual int TypeId { get; set; }
        /// <summary>
        /// Date from which this version is in force; document queries sort by it by default.
        /// </summary>
        public virtual DateTime EffectiveDate { get; set; }
        public virtual DocumentTypeDto DocumentType { get; set; }
        /// <summary>
        /// Url para abrir el documento solo lectura
        /// </summary>
        public virtual string UrlOpen { get; set; }
        /// <summary>
        /// Url para editar el documento 
        /// </summary>
        public virtual string UrlEdit { get; set; }
        /// <summary>
        /// Cantidad de usuario a los que se les envio el docuemnto
        /// </summary>
        public virtual int UsersNotified { get; set; }
        /// <summary>
        /// Counts users who have read the document; compare with UsersNotified to see read
        /// progress.
        /// </summary>
        public virtual int UsersReaders { get; set; }
        /// <summary>
        /// Fecha en la que guardo por ultima vez el documento
        /// </summary>
        public virtual DateTime? LastDocumentSavedDate { get; set; }
        /// <summary>
        /// Ultimo usuario que guardo el documento
        /// </summary>
        public virtual DocumentUserDto LastEditorUser { get; set; }
        /// <summary>
        /// Usuario que publico el documento
        /// </summary>
        public virtual DocumentUserDto LastPublisherUser { get; set; }
        /// <summary>
        /// Fecha en la que se publico el document
        /// </summary>
        public virtual DateTime? LastPublishedDate { get; set; }
        /// <summary>
        /// Usuario que valido el documento
        /// </summary>
        public virtual DocumentUserDto LastValidationUser { get; set; }
        /// <summary>
        /// Fecha en la que se valido el documento
        /// </summary>
        public virtual DateTime? LastValidationDate { get; set; }
        /// <summary>
        /// Workflow state of the definition, which is separate from each user's DocumentStatus.
        /// </summary>
        public virtual DocumentDefinitionStatus Status { get; set; }
        /// <summary>
        /// Status name already translated on the server for display.
        /// </summary>
        public virtual string StatusNameTranslated { get; set; }

    }
}
