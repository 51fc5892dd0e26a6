using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.People.Suppliers
{
    /// <summary>
    /// A supplier document to edit (null for a new one) with the document types to choose from.
    /// </summary>
    public class SupplierDocumentEditDto
    {
        public SupplierDocumentEditInput Item { get; set; }

        public DescriptiveDto[] DocumentTypes { get; set; }
    }
}
