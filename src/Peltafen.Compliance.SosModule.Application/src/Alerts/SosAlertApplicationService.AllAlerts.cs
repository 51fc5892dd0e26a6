/*
 * Returns one page of alert list rows for the current tenant, plus all of that tenant's
 * non-deleted alert configurations, reading without change tracking. A query over the alert list
 * view is limited to a creation-date window, narrowed by optional filters from the input, counted,
 * and then sorted and paged.
 */
using Abp.Application.Services.Dto;
using Abp.Linq.Extensions;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.EntityFrameworkCore.Uow;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule.Alerts
{
    public partial class SosAlertApplicationService : SosApplicationServiceBase, ISosAlertApplicationService
    {
        public async Task<SosAlertListOutput> GetAllAlerts(SosAlertListInput input)
        {
            // This tenant id scopes all three queries below.
            var tenantId = GetCurrentTenantOrCrash();
            var complianceDbContext = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            // The configurations ignore every input filter and are ordered by name.
            var alertConfigurations = await complianceDbContext.SosAlertConfiguration.AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToArrayAsync();
            // This query is not run on its own. It is only used as a correlated subquery by the
            // InProgress filter.
            var query = complianceDbContext.SosCase.AsNoTracking().Where(x => x.TenantId == tenantId);
            // Both date bounds are inclusive. The tag adds a comment to the generated SQL.
            var query2 = complianceDbContext.Set<SosAlertListView>().TagWith("Hint: OPTION (RECOMPILE)").AsNoTracking().Where(x => x.TenantId == tenantId && x.CreatedOnUtc >= input.From && x.CreatedOnUtc <= input.To);
            // An alert number of zero or less means no filter.
            if(input.AlertNo > 0)
            {
                query2 = query2.Where(x => x.AlertNo == input.AlertNo);
            }
            if(input.IsInCase)
            {
                query2 = query2.Where(x => x.CaseNumber > 0);
            }
            if(input.Identification.IsPresent())
            {
                // This is a substring match, so "123" also matches "A12345".
                query2 = query2.Where(x => x.PersonIdentification.Contains(input.Identification));
            }
            // Each treatment value matches only one branch, so at most one of these conditions
            // applies. In progress means no workflow and either no case, or a case that some
            // SosCase lists as its original alert.
            query2 = query2.WhereIf(input.TreatmentState == SosAlertTreatmentStateFilter.ForcedClosure, x => x.ForcedClosure)
                .WhereIf(input.TreatmentState == SosAlertTreatmentStateFilter.Noncompliance, x => x.Noncompliance)
                .WhereIf(input.TreatmentState == SosAlertTreatmentStateFilter.NoncomplianceAlert, x => x.NoncomplianceAlert)
                .WhereIf(input.TreatmentState == SosAlertTreatmentStateFilter.Pending, x => x.TreatedOnUtc == null && !x.ForcedClosure)
                .WhereIf(input.TreatmentState == SosAlertTreatmentStateFilter.Treated, x => x.TreatedOnUtc != null && !x.ForcedClosure)
                .WhereIf(input.TreatmentState == SosAlertTreatmentStateFilter.InProgress,
                    x => (x.WorkflowInstanceId == null && x.CaseNumber == null) || (x.WorkflowInstanceId == null && x.CaseNumber > 0 && query.Any(soscase => soscase.OriginalAlertId == x.Id)))
                .WhereIf(input.Qualification != null && input.Qualification != SosAlertQualification.Undefined, x => (int)x.Qualification == (int)input.Qualification)
                .WhereIf(input.AlertConfigurationIds.Length != 0, x => input.AlertConfigurationIds.Contains(x.AlertConfigurationId));
            // The total is counted before paging, so it covers every matching row.
            var count = await query2.CountAsync();
            // The sort order comes from a dynamic LINQ string, and the page size and offset come
            // from the input.
            var dbData = await query2.OrderBy(input.Sorting).PageBy(input).ToListAsync();

            return new SosAlertListOutput
            {
                Alerts = new PagedResultDto<SosAlertListView>(count, dbData),
                AlertConfigurations = ObjectMapper.Map<SosAlertConfigurationDto[]>(alertConfigurations)
            };
        }
    }
}
