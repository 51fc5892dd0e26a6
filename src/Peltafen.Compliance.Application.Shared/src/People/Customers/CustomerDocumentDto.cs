/*
 * Carries one customer document out to the client. It holds the owner and type ids, state,
 * description, optional dates, storage text and an optional binary object id, plus the customer
 * and document type objects for those ids.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.People.Customers
{
	public class CustomerDocumentDto : FullAuditedEntityDto<long>
	{
		public long CustomerId { get; set; }
		public long DocumentTypeId { get; set; }

		public DocumentState Estado { get; set; }

		public string Description { get; set; }

		public DateTime? FechaPrometida { get; set; }

		public DateTime? VigenciaDesde { get; set; }

		public DateTime? VigenciaHasta { get; set; }

		[MaxLength(100)]
		public string Almacenamiento { get; set; }

		/// <summary>
		/// Nullable, so a document can exist with no stored binary.
		/// </summary>
		public Guid? BinaryObjectId { get; set; }

        // Foreign props
        public CustomerDto Customer { get; set; }
        public DescriptiveDto DocumentType { get; set; }
	}
}
