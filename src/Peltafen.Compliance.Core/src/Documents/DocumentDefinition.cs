using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Documents
{
    /// <summary>
    /// A document of a document type: its file (the binary object DocumentId), its state in the
    /// edit, validate and publish cycle, and who last did each step.
    /// </summary>
    [Table("DocumentDefinition", Schema = "Documents")]
    public class DocumentDefinition : Entity<long>, IMayHaveTenant
    {
        public DocumentDefinition(int? tenantId, string name, DateTime effectiveDate, long typeId, string description)
        {
            TenantId = tenantId;
            Name = name;
            EffectiveDate = effectiveDate;
            TypeId = typeId;
            Description = description;
        }

        public int? TenantId { get; set; }

        [Required]
        [MaxLength(256)]
        public string Name { get; set; }

        public long Version { get; set; }

        public string Description { get; set; }

        public long TypeId { get; set; }

        public DateTime EffectiveDate { get; set; }

        /// <summary>
        /// Id of the binary object that holds the file.
        /// </summary>
        public Guid? DocumentId { get; set; }

        public DocumentDefinitionStatus Status { get; set; }

        public DateTime? LastDocumentSavedDate { get; set; }

        public long? LastEditorUserId { get; set; }

        public long? LastPublisherUserId { get; set; }

        public DateTime? LastPublishedDate { get; set; }

        public long? LastValidatorUserId { get; set; }

        public DateTime? LastValidationDate { get; set; }

        /// <summary>
        /// How many users its publication handed a copy to.
        /// </summary>
        public int UsersNotified { get; set; }

        [ForeignKey(nameof(TypeId))]
        public DocumentType DocumentType { get; set; }

        /// <summary>
        /// Where the document editor shows the file (set by the document manager, not stored).
        /// </summary>
        [NotMapped]
        public string UrlOpen { get; set; }

        /// <summary>
        /// Where the document editor edits the file (set by the document manager, not stored).
        /// </summary>
        [NotMapped]
        public string UrlEdit { get; set; }
    }
}
