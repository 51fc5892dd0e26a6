/*
 * Pages and sorts one customer's documents, with a text filter and an option to include deleted
 * ones. Normalize fills the defaults.
 */
using System.ComponentModel.DataAnnotations;
using Peltafen.Compliance.Dto;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.People.Customers
{
	public class CustomerDocumentListInput : PagedAndSortedInputDto, IShouldNormalize
	{
		[Required]
		public long CustomerId { get; set; }

		public string Filter { get; set; }

		public bool ShowDeletedItems { get; set; }

		public void Normalize()
		{
			if (string.IsNullOrWhiteSpace(Sorting))
			{
				Sorting = "Description";
			}

			// Null stays null and an empty string stays empty, because only Trim is applied here
			// and not the IsPresent check used elsewhere.
			Filter = Filter?.Trim();
		}
        
	}
}
