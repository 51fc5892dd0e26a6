/*
 * Receives a customer document create or update, checked by its data annotations. ABP then calls
 * Normalize, which trims Description.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Peltafen.Compliance.Commons;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.People.Customers
{
	public class CustomerDocumentEditInput : IShouldNormalize
	{
		public long? Id { get; set; }

		[Required]
		public long CustomerId { get; set; }

		[Required]
		public long DocumentTypeId { get; set; }

		/// <summary>
		/// Column is a mapping attribute, not a validation one, so it adds no length check to this
		/// input.
		/// </summary>
		[Required]
		[Column(TypeName = "nvarchar(24)")]
		public DocumentState Estado { get; set; }

		[Required]
		[MaxLength(100)]
		public string Description { get; set; }

		public DateTime? FechaPrometida { get; set; }

		public DateTime? VigenciaDesde { get; set; }

		public DateTime? VigenciaHasta { get; set; }

		[MaxLength(100)]
		public string Almacenamiento { get; set; }

        public void Normalize()
        {
            // Runs after validation, so MaxLength(100) was checked on the untrimmed text. A
            // Description that IsPresent rejects becomes null.
            Description = Description.IsPresent() ? Description.Trim() : null;
        }
    }
}
