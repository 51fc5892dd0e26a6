using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.People.Customers
{
    /// <summary>
    /// One issued KYC document of a customer.
    /// </summary>
    public class CustomerKycDto : CreationAuditedEntityDto<long>
    {
    }
}
