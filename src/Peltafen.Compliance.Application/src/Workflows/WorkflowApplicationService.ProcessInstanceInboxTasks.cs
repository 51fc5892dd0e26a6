/*
 * Builds the process-task inbox for the logged-in user across one or more tenant databases. The
 * user's organization units, role names and the units linked to those roles are read once. Then,
 * for each tenant, a new context from GetCurrentDbContext queries the destination-user rows
 * addressed to the user, narrows them with the input filters and applies one of two visibility
 * rules, chosen by whether the user holds the System Administrator role. Rows are reduced to one
 * per process instance inside each tenant, merged, sorted by destination id and paged in memory.
 */
using Abp;
using Abp.AutoMapper;
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using Abp.Organizations;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Organizations.Dto;
using Peltafen.Compliance.Users.Dto;
using Peltafen.Compliance.Workflows.Inbox;
using Peltafen.Compliance.Workflows.Processes;
using Abp.Application.Services.Dto;
using Abp.MultiTenancy;
using Abp.Authorization;
using Z.EntityFramework.Plus;
using Peltafen.Compliance.Workflows.Courses.Dto.Participants;

namespace Peltafen.Compliance.Workflows
{
    public partial class WorkflowApplicationService : ComplianceAppServiceBase, IWorkflowApplicationService
    {
        /// <summary>
        /// When input.TenantId is null and the unit of work has no tenant, the tenant list stays
        /// empty, nothing is queried, and the result is an empty page with a total of 0.
        /// </summary>
        public async Task<PagedResultDto<InboxViewDto>> GetAllProcessInstanceInboxTasks(GetInboxInput input)
        {
            var currentUser = await GetCurrentUserAsync();
            var currentUserOus = await UserManager.GetOrganizationUnitsAsync(currentUser);

            var tenantIds = new List<int>();

            // input.TenantId is a comma-separated list: "3,8" gives tenants 3 and 8. int.Parse
            // throws on any part that is not a whole number, including an empty part as in "3,,8".
            if (input.TenantId != null)
            {
                tenantIds = input.TenantId.Split(',').Select(x => int.Parse(x)).ToList();
            }
            else if (UnitOfWorkManager.Current.GetTenantId() != null)
            {
                // Reached only when GetTenantId is not null, so the ?? 0 fallback does not apply
                // here.
                tenantIds.Add(UnitOfWorkManager.Current.GetTenantId() ?? 0);
            }

            var rolesOus = new List<OrganizationUnit>();

            var userRoles = await UserManager.GetRolesAsync(currentUser);

            // Each role is looked up by name, and a name with no matching role is skipped. A unit
            // linked to several roles is added once per role, which only repeats ids in the later
            // Contains test.
            foreach (var userRole in userRoles)
            {
                var role = await RoleManager.FindByNameAsync(userRole);

                if (role != null)
                {
                    var roleOus = await RoleManager.GetOrganizationUnitsAsync(role);

                    rolesOus.AddRange(roleOus);
                }
            }

            // The participant check runs only when input.ProcessParticipant is set, because &&
            // stops on false.
            bool isAssignableParticipant = input.ProcessParticipant && await _processParticipantPermission.IsAssignableParticipant(currentUser.UserName);

            var list = new List<InboxViewDto>();

            foreach (var tenantId in tenantIds)
            {
                // Each tenant gets its own context on its own database, and the using declaration
                // disposes it at the end of the iteration.
                using var dbContext = await GetCurrentDbContext(tenantId);

                var complianceDbContext = dbContext as ComplianceDbContext;

                // The deepest unit the user belongs to, by Depth, or null when the user has no
                // units. It is the same for every tenant.
                var currentOrgUnit = currentUserOus.OrderByDescending(x => x.Depth).FirstOrDefault();

                var allTasks = new List<InboxViewDto>();

                // Runs at once, without await. It holds the ids of flows that overwrite another
                // flow and are marked as overwriting destination handlers. query2 does not let a
                // destination whose flow is in this list match on its condition alone.
                var overRiddenordinalNo = complianceDbContext.ProcessFlows
                    .Where(x => x.OverWriteByProcessFlowId != null && x.IsOverwrittenDestinationHandler)
                    .Select(x => x.OverWriteByProcessFlowId)
                    .ToList();

                // Only destination-user rows addressed to the current user. SenderOU is the
                // deepest source unit among this instance's destinations whose flow is an
                // overwriting destination handler, so it is null when there is none; both rules
                // below test its id.
                var query = complianceDbContext.ProcessInstanceDestinationUsers
                    .Where(pidu => pidu.DestinationUserId == currentUser.Id)
                    .Include(x => x.ProcessInstanceDestination)
                    .ThenInclude(x => x.ProcessInstance)
                    .ThenInclude(x => x.Process)
                    .ThenInclude(x => x.ProcessInstances)
                    .Select(x => new InboxViewDto
                    {
                        ProcessInstanceId = x.ProcessInstanceDestination.ProcessInstance.Id,
                        Type = GetType().Name,
                        Body = x.ProcessInstanceDestination.ProcessInstance.Process.DefinitionJson,
                        Module = complianceDbContext.Modules.FirstOrDefault(m => m.Id == complianceDbContext.Processes.FirstOrDefault(p => p.Id == x.ProcessInstanceDestination.ProcessInstance.ProcessId).ModuleId).Name,
                        EntityGroup = x.ProcessInstanceDestination.ProcessInstance.EntityGroup,
                        EntityGuid = x.ProcessInstanceDestination.ProcessInstance.EntityGuid,
                        Message = x.ProcessInstanceDestination.ProcessInstance.EntityJson,
                        Title = x.ProcessInstanceDestination.ProcessInstance.Process.Name,
                        CreationTime = x.ProcessInstanceDestination.CreationTime,
                        Date = x.ProcessInstanceDestination.CreationTime.ToString("dd-MM-yyyy hh:mm:ss"),
                        Tag = x.ProcessInstanceDestination.Status,
                        Sender = new CourseUserDto { FullName = x.ProcessInstanceDestination.ProcessInstance.CreatorUser.Name + " " + x.ProcessInstanceDestination.ProcessInstance.CreatorUser.Surname },
                        SenderOU = complianceDbContext.ProcessInstanceDestinations.Where(d => d.ProcessInstanceId == x.ProcessInstanceDestination.ProcessInstanceId && d.ProcessFlow.IsOverwrittenDestinationHandler).OrderByDescending(d => d.SourceOU.Depth).Select(d => new OrganizationUnitDto { Id = d.SourceOU.Id, DisplayName = d.SourceOU.DisplayName }).FirstOrDefault(),
                        Status = x.ProcessInstanceDestination.ProcessInstance.Status,
                        ProcessInstanceDestinationId = x.ProcessInstanceDestination.Id,
                        SenderId = x.ProcessInstanceDestination.ProcessInstance.CreatorUserId,
                        ProcessInstance = x.ProcessInstanceDestination.ProcessInstance,
                        ProcessInstanceDestination = x.ProcessInstanceDestination
                    });

                // Reverify mode keeps only pending destinations that were sent back at least once
                // (ReverifyCount > 0) and are not yet reverified.
                if (input.ReverifyTask)
                    query = query.Where(x => x.ProcessInstanceDestination.ReverifyCount > 0 && x.ProcessInstanceDestination.Status == "Pending" && !x.ProcessInstanceDestination.IsReverified).OrderByDescending(x => x.CreationTime);
                else
                {
                    query = query.OrderByDescending(x => x.CreationTime)
                        .OrderByDescending(x => x.ProcessInstanceDestination.ReverifyCount);
                }

                // The status match ignores case. In participant mode, instances of every status
                // are kept.
                if (!input.ProcessParticipant)
                {
                    query = query.Where(x => x.ProcessInstanceDestination.ProcessInstance.Status.ToLower() == input.Status.ToLower());
                }

                var dynamicQuery = DynamicQueryBuilder.BuildQueryString(input.DynamicFilters);

                // An empty filter string adds no condition. Otherwise System.Linq.Dynamic.Core
                // parses the string against InboxViewDto members, and
                // input.DynamicFilterParameters fill its placeholders.
                if (!string.IsNullOrEmpty(dynamicQuery))
                    query = query.Where(dynamicQuery, input.DynamicFilterParameters);

                // o joins the entity group and guid with a slash, so group Invoice and guid abc
                // give "Invoice/abc"; it is compared with ProcessFlow.Condition below. Id is the
                // SenderOU id from the projection above.
                var projectionQuery = query.Select(x => new { x.SenderOU.Id, pid = x.ProcessInstanceDestination, o = x.ProcessInstanceDestination.ProcessInstance.EntityGroup + "/" + x.ProcessInstanceDestination.ProcessInstance.EntityGuid });

                var currentOrgUnitId = currentOrgUnit?.Id;

                // Rule for other users. All three must hold: the SenderOU is one of the user's
                // units; no destination of the instance that has no source unit, or starts from
                // one of the user's units, is Accepted; and, only for a Pending instance where the
                // user is a destination user on more than one destination, at least one such
                // destination has not been opened by anyone else or was opened by the user, has a
                // flow whose Condition equals o, and matches by source unit directly, through the
                // user's deepest unit, or through a flow that overwrites its flow.
                var query1 = projectionQuery.Where(x => currentUserOus.Select(x => x.Id).Contains(x.Id))
                    .Where(x => x.pid.ProcessInstance.ProcessInstanceDestinations.FirstOrDefault(x => (x.SourceOUId == null ||
                                (currentUserOus.Select(x => x.Id).Contains((long)x.SourceOUId))) && x.Status == "Accepted") == null)
                    .Where(x => x.pid.ProcessInstance.Status == "Pending" && x.pid.ProcessInstance.ProcessInstanceDestinations
                    .Where(x => x.DestinationUsers.Select(x => x.DestinationUserId).Contains(currentUser.Id)).Count() > 1
                    ? x.pid.ProcessInstance.ProcessInstanceDestinations.Any(y => y.DestinationUsers.FirstOrDefault(x => x.DestinationUserId == currentUser.Id) != null // since the list is already filtered to only the current user take the first
                        // the task must not have been looked at by another ou user or
                        // the task must have been looked at by me
                        && (!y.ProcessInstanceDestinationUserOpeneds.Any(x => x.OpenedUserId != currentUser.Id) || y.ProcessInstanceDestinationUserOpeneds.Any(x => x.OpenedUserId == currentUser.Id))
                        && y.ProcessFlow.Condition == x.o
                        && (y.ProcessFlow.SourceOUId == x.pid.SourceOUId || y.SourceOUId == currentOrgUnitId
                        || complianceDbContext.ProcessFlows.Any(f => f.OverWriteByProcessFlowId == y.ProcessFlow.Id && (f.SourceOUId == x.pid.SourceOUId || f.SourceOUId == currentOrgUnitId)))
                    ) : true
                    ).Select(x => new InboxViewDto
                    {
                        ProcessInstanceId = x.pid.ProcessInstance.Id,
                        Type = GetType().Name,
                        Body = x.pid.ProcessInstance.Process.DefinitionJson,
                        Module = complianceDbContext.Modules.FirstOrDefault(m => m.Id == complianceDbContext.Processes.FirstOrDefault(p => p.Id == x.pid.ProcessInstance.ProcessId).ModuleId).Name,
                        EntityGroup = x.pid.ProcessInstance.EntityGroup,
                        EntityGuid = x.pid.ProcessInstance.EntityGuid,
                        Message = x.pid.ProcessInstance.EntityJson,
                        Title = x.pid.ProcessInstance.Process.Name,
                        CreationTime = x.pid.CreationTime,
                        Date = x.pid.CreationTime.ToString("dd-MM-yyyy hh:mm:ss"),
                        Tag = x.pid.Status,
                        Sender = new CourseUserDto { FullName = x.pid.ProcessInstance.CreatorUser.Name + " " + x.pid.ProcessInstance.CreatorUser.Surname },
                        SenderOU = new OrganizationUnitDto { Id = x.pid.SourceOU.Id, DisplayName = x.pid.SourceOU.DisplayName },
                        Status = x.pid.ProcessInstance.Status,
                        ProcessInstanceDestinationId = x.pid.Id,
                        SenderId = x.pid.ProcessInstance.CreatorUserId,
                        ProcessInstance = x.pid.ProcessInstance
                    });

                // Rule for system administrators. Any one of these is enough: the destination's
                // source unit has a display name equal to one of the user's role names; the
                // SenderOU is linked to one of the user's roles; the source unit is the user's
                // deepest unit, with Depth above 1, and some flow overwrites this destination's
                // flow; or the flow is not in overRiddenordinalNo and its Condition is empty or
                // equals o. Because && binds tighter than ||, it groups the last two cases.
                var query2 = projectionQuery.Where(x => userRoles.Contains(x.pid.SourceOU.DisplayName)
                    || rolesOus.Select(x => x.Id).Contains(x.Id)
                    || currentOrgUnit == x.pid.SourceOU && x.pid.SourceOU.Depth > 1
                    && complianceDbContext.ProcessFlows.FirstOrDefault(f => f.OverWriteByProcessFlowId == x.pid.ProcessFlow.Id) != null
                    || !overRiddenordinalNo.Contains(x.pid.ProcessFlow.Id)
                        && (x.pid.ProcessFlow.Condition == x.o || string.IsNullOrEmpty(x.pid.ProcessFlow.Condition))).Select(x => new InboxViewDto
                        {
                            ProcessInstanceId = x.pid.ProcessInstance.Id,
                            Type = GetType().Name,
                            Body = x.pid.ProcessInstance.Process.DefinitionJson,
                            Module = complianceDbContext.Modules.FirstOrDefault(m => m.Id == complianceDbContext.Processes.FirstOrDefault(p => p.Id == x.pid.ProcessInstance.ProcessId).ModuleId).Name,
                            EntityGroup = x.pid.ProcessInstance.EntityGroup,
                            EntityGuid = x.pid.ProcessInstance.EntityGuid,
                            Message = x.pid.ProcessInstance.EntityJson,
                            Title = x.pid.ProcessInstance.Process.Name,
                            CreationTime = x.pid.CreationTime,
                            Date = x.pid.CreationTime.ToString("dd-MM-yyyy hh:mm:ss"),
                            Tag = x.pid.Status,
                            Sender = new CourseUserDto { FullName = x.pid.ProcessInstance.CreatorUser.Name + " " + x.pid.ProcessInstance.CreatorUser.Surname },
                            SenderOU = new OrganizationUnitDto { Id = x.pid.SourceOU.Id, DisplayName = x.pid.SourceOU.DisplayName },
                            Status = x.pid.ProcessInstance.Status,
                            ProcessInstanceDestinationId = x.pid.Id,
                            SenderId = x.pid.ProcessInstance.CreatorUserId,
                            ProcessInstance = x.pid.ProcessInstance
                        });

                // The role name is matched exactly, and only the chosen query is executed.
                if (userRoles.Contains("System Administrator"))
                    allTasks = await query2.ToListAsync();
                else
                    allTasks = await query1.ToListAsync();

                // Keeps one row per process instance, the one with the highest destination id, so
                // an instance with destinations 12 and 15 keeps 15. Grouping is per tenant, so the
                // same instance id from two tenants gives two rows.
                var fltTasks = allTasks.GroupBy(x => x.ProcessInstanceId)
                    .Select(grp => grp.OrderByDescending(x => x.ProcessInstanceDestinationId).FirstOrDefault())
                    .ToList();

                list.AddRange(fltTasks);
            }

            // Sorting and paging run in memory after every tenant is loaded. TotalCount is the
            // merged count before Skip and Take, so it covers all pages.
            return new PagedResultDto<InboxViewDto>
            {
                Items = list.OrderByDescending(x => x.ProcessInstanceDestinationId).Skip(input.SkipCount).Take(input.MaxResultCount).ToList(),
                TotalCount = list.Count()
            };

        }

    }
}
