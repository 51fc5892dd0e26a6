using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// A criteria that raises an alert on its own: CriteriaExpression is a boolean SQL expression
    /// (true = the alert is due) and AlertingCustomerExpression yields the id of the customer the
    /// alert is about (SosAlertApplicationService.GetIntendedAlertsForTenantAsync evaluates both).
    /// A deprecated criteria raises no more alerts.
    /// </summary>
    [Table("AlertCriteria", Schema = "Sos")]
    public class SosAlertCriteria : Entity<long>, IMustHaveTenant
    {
        public int TenantId { get; set; }

        [Required]
        [MaxLength(50)]
        public string Code { get; set; }

        public bool IsDeprecated { get; set; }

        public long? CategoryCriteriaId { get; set; }

        public long? SubcategoryCriteriaId { get; set; }

        [Required]
        public string CriteriaExpression { get; set; }

        [Required]
        public string AlertingCustomerExpression { get; set; }

        public SosAlertCriteriaCategory CategoryCriteria { get; set; }

        public SosAlertCriteriaCategory SubcategoryCriteria { get; set; }
    }

    /// <summary>
    /// A category (or subcategory) that alert criteria are grouped and filtered by.
    /// </summary>
    [Table("AlertCriteriaCategory", Schema = "Sos")]
    public class SosAlertCriteriaCategory : Entity<long>, IMustHaveTenant
    {
        public int TenantId { get; set; }

        [Required]
        [MaxLength(128)]
        public string Name { get; set; }
    }
}
