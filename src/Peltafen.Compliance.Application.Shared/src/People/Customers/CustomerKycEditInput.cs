using System;

namespace Peltafen.Compliance.People.Customers
{
    /// <summary>
    /// Issues a new KYC document for a customer, expiring on Expiration.
    /// </summary>
    public class CustomerKycEditInput
    {
        public long CustomerId { get; set; }

        public DateTime? Expiration { get; set; }

        public string Comments { get; set; }
    }
}
