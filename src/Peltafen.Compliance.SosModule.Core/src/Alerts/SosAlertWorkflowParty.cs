using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Peltafen.Compliance.People.Customers;

namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// The party an alert's workflow is started for: the customer the alert is about, or the user
    /// the alert is assigned to; Code tells the start apart (criteria code and time).
    /// </summary>
    [Table("AlertWorkflowParty", Schema = "Sos")]
    public class SosAlertWorkflowParty : Entity<long>, IMustHaveTenant
    {
        public int TenantId { get; set; }

        [MaxLength(128)]
        public string Code { get; set; }

        public long? CustomerId { get; set; }

        public long? UserId { get; set; }

        public Customer Customer { get; set; }
    }
}
