using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.SosModule.Alerts;

namespace Peltafen.Compliance.EntityFrameworkCore
{
    /// <summary>
    /// The Sos alert criteria, their categories and the alerts' workflow parties
    /// (SosAlertApplicationService.TenantIntendedAlerts); keys and relations follow the conventions.
    /// </summary>
    public partial class ComplianceDbContext
    {
        public virtual DbSet<SosAlertCriteria> SosAlertCriteria { get; set; }

        public virtual DbSet<SosAlertCriteriaCategory> SosAlertCriteriaCategory { get; set; }

        public virtual DbSet<SosAlertWorkflowParty> SosAlertWorkflowParty { get; set; }
    }
}
