/*
 * Returns one page of inbox rows for an organization unit, but only when the caller is recorded as
 * that unit's leader. It first checks that the unit belongs to the current tenant. For a leader,
 * it releases the jobs the caller holds, then narrows the inbox view with the input filters. It
 * counts the matches, sorts them and pages them. A non-leader gets an empty page with a count of
 * zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.MultiTenancy;
using Abp.Timing;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Workflows.Inbox;

namespace Peltafen.Compliance.Workflows;

public partial class WorkflowApplicationService : ComplianceAppServiceBase, IWorkflowApplicationService
{
    [HttpPost]
    public async Task<PagedResultDto<InboxViewDto>> GetInboxForLeader(GetInboxForLeaderInput input)
    {
        var dbContext = await _dbContextProvider.GetDbContextAsync();
        // Reading Value throws if the session has no user.
        var userId = AbpSession.UserId.Value;
        var count = 0;
        var sortedInbox = new List<InboxViewDto>();

        var tenantId = GetCurrentTenantIdOrCrash();
        // The lookup is by Id alone; the tenant check below gives a missing unit and another
        // tenant's unit the same not-found error.
        var ou = await dbContext.OrganizationUnits.AsNoTracking().FirstOrDefaultAsync(x => x.Id == input.OrganizationUnitId);

        if (ou is null || ou.TenantId != tenantId)
            throw new UserFriendlyException(L("Workflows.OrganizationUnit.NotFound"));

        var reportingTo = await dbContext.OrganizationUnitDetails.AsNoTracking().AnyAsync(x => x.OrganizationUnitId == ou.Id && x.Leader_UserId == userId);

        if (reportingTo)
        {

            // Every call releases all non-Closed jobs the leader has taken, before the inbox is
            // read, so the rows read below already show those jobs as not taken.
            await dbContext.Database.ExecuteSqlRawAsync(@"update [Workflows].[Job] set [TakenAtUtc] = null, [TakenByUserId] = null
                       where [TakenByUserId] = {0} and [State] <> 'Closed'", userId);

            var query = dbContext.Set<InboxViewDto>().AsNoTracking().TagWith("Hint: OPTION (RECOMPILE)")
                .Where(x => (x.AssignedOUId == ou.Id || x.AssignedOURootId == ou.Id) && x.State == input.State);

            // These conditions add to the State equality above, so a case returns rows only when
            // input.State is a state that case accepts.
            switch (input.ShowType)
            {
                case InboxViewModel.ShowType_Overdues:
                    query = query.Where(x => ((x.State == "Active" && x.ScheduleEndDateUtc < DateTime.UtcNow) || x.State == "Closed")
                        && x.IsUrgent == false && x.Priority != Priority.VeryHigh.Value && x.Priority != Priority.High.Value);
                    break;
                case InboxViewModel.ShowType_Urgents:
                    query = query.Where(x => (x.IsUrgent || x.Priority == Priority.VeryHigh.Value || x.Priority == Priority.High.Value) && x.State == "Active");
                    break;
                case InboxViewModel.ShowType_Opens:
                    query = query.Where(x => x.State == "Opened");
                    break;
                case InboxViewModel.ShowType_MyOpens:
                    query = query.Where(x => x.CreatedBy == userId && x.State == "Opened");
                    break;
            }

            if (input.EventTypeFilter.HasValue)
                query = query.Where(x => x.EventTypeId == input.EventTypeFilter);

            if (input.EventNumberFilter.IsPresent())
            {
                // int.Parse throws on non-numeric or out-of-range text instead of skipping the
                // filter.
                var number = int.Parse(input.EventNumberFilter);
                query = query.Where(x => x.EventTypeNumeration == number);
            }

            if (input.FilterText.IsPresent())
                query = query.Where(x => x.EventName.Contains(input.FilterText)
                                         || x.EventId.Contains(input.FilterText)
                                         || x.PersonName.Contains(input.FilterText)
                                         || x.PersonIdentification.Contains(input.FilterText));

            if (input.EventTypes.Length != 0)
                query = query.Where(x => input.EventTypes.Contains(x.EventType));

            // MinValue and MaxValue act like no bound here.
            if (input.From.HasValue && input.From.Value != DateTime.MinValue)
                query = query.Where(x => x.CreatedOnUtc >= input.From);

            if (input.To.HasValue && input.To.Value != DateTime.MaxValue)
                query = query.Where(x => x.CreatedOnUtc <= input.To);

            if (input.Expired)
            {
                // The cutoff is the last second of the current day, 23:59:59, so anything that
                // expires before that second counts as expired.
                var today = Clock.Now.Date.AddDays(1).AddSeconds(-1);
                query = query.Where(x => (x.ExpirationDate != null && x.ExpirationDate < today)
                                         || (x.EventExpirationDate != null && x.EventExpirationDate < today));
            }

            // The count is taken before sorting and paging, so it is the total across all pages.
            count = await query.CountAsync();

            if ("EventType".Equals(input.Sorting))
                query = query.OrderBy(x => x.EventName);
            else if ("Igr".Equals(input.Sorting))
                query = query.OrderByDescending(x => x.PersonRiskAssessmentIgr);
            else
                query = query.OrderByDescending(x => x.Priority)
                    .ThenBy(x => x.EventExpirationDate)
                    .ThenBy(x => x.ExpirationDate);

            // With SkipCount 20 and MaxResultCount 10, this returns matches 21 to 30.
            sortedInbox = await query.Skip(input.SkipCount).Take(input.MaxResultCount).ToListAsync();
        }

        return new PagedResultDto<InboxViewDto>(count, (IReadOnlyList<InboxViewDto>)sortedInbox);
    }
}
