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
        public long SupplierId { get; set; }

        public long DocumentTypeId { get; set; }

        public DocumentState Estado { get; set; }

        public string Description { get; set; }

        public DateTime? FechaPrometida { get; set; }

        public DateTime? VigenciaDesde { get; set; }

        public DateTime? VigenciaHasta { get; set; }

        public string Almacenamiento { get; set; }

        public Guid? BinaryObjectId { get; set; }

        public DescriptiveDto DocumentType { get; set; }
    }
}
