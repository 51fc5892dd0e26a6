using System;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.People.Customers
{
    /// <summary>
    /// One issued KYC document of a customer, numbered by Version.
    /// </summary>
    public class CustomerKycDto : CreationAuditedEntityDto<long>
    {
        public long CustomerId { get; set; }

        public int Version { get; set; }

        public DateTime? Expiration { get; set; }

        public string Comments { get; set; }

        public Guid? BinaryObjectId { get; set; }
    }
}
