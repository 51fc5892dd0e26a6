/*
 * Pages the KYC documents of the one customer named by CustomerId.
 */
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.People.Customers
{
    public class CustomerKycListInput : PagedInputDto
    {
        public long CustomerId { get; set; }
    }
}
