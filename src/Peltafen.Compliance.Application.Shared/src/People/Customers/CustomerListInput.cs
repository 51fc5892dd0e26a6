using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.People.Customers
{
    /// <summary>
    /// Filters of the customer list: by name, identification and risk level (0 is no filter).
    /// </summary>
    public class CustomerListInput : PagedAndSortedInputDto
    {
        public string Name { get; set; }

        public string Identification { get; set; }

        public int? RiskLevel { get; set; }

        public bool ShowDeletedItems { get; set; }
    }
}
