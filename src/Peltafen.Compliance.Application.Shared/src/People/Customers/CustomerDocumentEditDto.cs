/*
 * Pairs the document being edited with the document types a form can offer for DocumentTypeId.
 */
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.People.Customers
{
	public class CustomerDocumentEditDto
	{
		public CustomerDocumentEditInput Item { get; set; }

	    public DescriptiveDto[] DocumentTypes { get; set; }
	}
}
