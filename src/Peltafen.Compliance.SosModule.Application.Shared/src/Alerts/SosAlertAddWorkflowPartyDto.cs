using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// The party to start an alert's workflow for: a customer (or the organization unit put in its
    /// place) by Customer.Id, or a user by UserId. Code tells the start apart.
    /// </summary>
    public class SosAlertAddWorkflowPartyDto
    {
        public SosAlertAddWorkflowPartyDto()
        {
        }

        public SosAlertAddWorkflowPartyDto(long customerId)
        {
            Code = customerId.ToString();
            Customer = new EntityDto<long>(customerId);
        }

        public string Code { get; set; }
        public EntityDto<long> Customer { get; set; }
        public long? UserId { get; set; }
    }
}
