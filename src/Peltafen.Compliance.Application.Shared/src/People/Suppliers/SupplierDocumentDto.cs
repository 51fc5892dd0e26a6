using System;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.People.Suppliers
{
    /// <summary>
    /// A document of a supplier: its type, state and validity.
    /// </summary>
    public class SupplierDocumentDto : FullAuditedEntityDto<long>
    {
        public DocumentState Estado { get; set; }

        public string Description { get; set; }

        public DateTime? VigenciaDesde { get; set; }

        public DateTime? VigenciaHasta { get; set; }

        /// <summary>
        /// Null when the document has no uploaded file.
        /// </summary>
        public Guid? BinaryObjectId { get; set; }

        public DescriptiveDto DocumentType { get; set; }
    }
}
