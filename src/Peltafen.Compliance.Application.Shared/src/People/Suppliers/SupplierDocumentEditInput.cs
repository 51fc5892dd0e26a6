/*
 * Carries a document of supplier SupplierId to add (Id null) or change: its type, state,
 * description, FechaPrometida, validity period and Almacenamiento.
 */
using System;

namespace Peltafen.Compliance.People.Suppliers
{
    public class SupplierDocumentEditInput
    {
        public long? Id { get; set; }

        public long SupplierId { get; set; }

        public long DocumentTypeId { get; set; }

        public DocumentState Estado { get; set; }

        public string Description { get; set; }

        public DateTime? FechaPrometida { get; set; }

        public DateTime? VigenciaDesde { get; set; }

        public DateTime? VigenciaHasta { get; set; }

        public string Almacenamiento { get; set; }
    }
}
