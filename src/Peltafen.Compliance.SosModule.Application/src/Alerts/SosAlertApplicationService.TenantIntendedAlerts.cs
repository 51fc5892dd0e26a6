using Abp.Authorization;
using Abp.Collections.Extensions;
using Abp.Domain.Repositories;
using Abp.EntityFrameworkCore.Uow;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;
using Abp.Organizations;
using Abp.Runtime.Session;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Notifications;
using Peltafen.Compliance.People.Customers;

namespace Peltafen.Compliance.SosModule.Alerts;

public partial class SosAlertApplicationService : SosApplicationServiceBase, ISosAlertApplicationService
{
    public async Task<SosAlertListOutput> GetListForTenantAsync(AlertListInput input)
    {
        int tenantId = AbpSession.GetTenantId();

        IQueryable<SosAlert> query = SosAlertRepository.GetAll()
            .Scope(tenantId)
            .WhereIf(input.AlertStatus.HasValue, x => x.Qualification == input.AlertStatus)
            .Include(x => x.DueCriteria)
            .Include(x => x.WorkflowParty)
                .ThenInclude(x => x.Customer);

        query =
            !string.IsNullOrWhiteSpace(input.Sorting)
                ? query.OrderBy(input.Sorting)
                : query.OrderByDescending(x => x.CreatedOnUtc);

        var alerts = await query
            .PageBy(input)
            .ToListAsync();

        // Counts the filtered query without paging; this runs synchronously as a second database
        // round trip after the page is loaded.
        int totalCount = query.Count();

        var dtos = ObjectMapper.Map<SosAlertForDetailDto[]>(alerts);

        return new SosAlertListOutput
        {
            TotalCount = totalCount,
            Items = dtos
        };
    }

    public async Task<SosAlertStartWorkflowDto[]> GetIntendedAlertsForTenantAsync(SosIntendedAlertsListInput input)
    {
        var criteriaQuery = SosCriteriaRepository.GetAll().Where(x => x.IsDeprecated == false);

        // Filter by category
        if (input.CategoryId is not null && input.CategoryId > 0)
            criteriaQuery = criteriaQuery.Where(x => x.CategoryCriteria.Id == input.CategoryId);

        // Filter by subcategory
        if (input.SubcategoryId is not null && input.SubcategoryId >= 0)
            criteriaQuery = criteriaQuery.Where(x => x.SubcategoryCriteria.Id == input.SubcategoryId);

        var criterias = await criteriaQuery.ToListAsync();

        var result = new List<SosAlertStartWorkflowDto>();

        foreach (var criteria in criterias)
        {
            // Criteria are evaluated one at a time, each awaited before the next; a false result
            // produces no alert.
            var criteriaEvaluatesToTrue = await SqlExpressionEvaluator.ExecuteAsync(criteria.CriteriaExpression);

            if (criteriaEvaluatesToTrue == false)
                continue;

            var alert = ObjectMapper.Map<SosIntendedAlertDto>(criteria);

            SosAlert existingAlert = await ExistingAlertAsync(AbpSession.GetTenantId(), criteria.Id);

            var startWorkflowDto = ObjectMapper.Map<SosAlertStartWorkflowDto>(alert);
            // Alert.Id stays 0 when no alert exists yet for this tenant and criteria; otherwise
            // it carries the existing alert's id.
            startWorkflowDto.Alert.Id = existingAlert is not null ? existingAlert.Id : default;

            var customerId = await SystemVariableExpressionEvaluator.EvaluateCustomerAsync(criteria.AlertingCustomerExpression);

            // A customer expression that yields no id (zero) stops the whole listing with an
            // exception rather than skipping this criteria.
            if (customerId == default)
                throw new SosException($"Eshte nje konfigurim i pasakte i Kritereve (#{criteria.Code}). Kjo shkakton probleme gjate startimit te Alertit.");

            startWorkflowDto.WorkflowPartyAlertAdd = new(customerId);
            // The alert's party names the same customer, which the department/person branch of
            // StartIntentedAlertsAsync reads (alert.WorkflowParty.CustomerId).
            startWorkflowDto.Alert.WorkflowParty = new() { CustomerId = customerId };
            // Appends the criteria id and current ticks to the party code, so repeated runs of the
            // same criteria get distinct codes.
            startWorkflowDto.WorkflowPartyAlertAdd.Code += $"/{criteria.Id}/{DateTime.Now.Ticks}";

            result.Add(startWorkflowDto);
        }

        return result.ToArray();
    }

    private async Task<(long? organizationUnitId, long? userId)> GetRelevantDepartmentOrPersonAsync(
    int tenantId,
    SosAlert alert)
    {
        var alertingCustomer = await CustomerRepository
            .FirstOrDefaultAsync(x =>
                x.TenantId == tenantId &&
                x.Id == alert.WorkflowParty.CustomerId);

        // Loads every user-organization-unit link for the tenant (with its unit) into memory
        // before filtering; the customer's account officer (a user id) is matched among them.
        var relevantUserOrgUnit = (await UserOrganizationUnitRepository
            .GetAllIncluding(x => x.OrganizationUnit).Where(x => x.TenantId == tenantId).ToListAsync())
            .FirstOrDefault(x => alertingCustomer?.OficialCuentaUserId is long parsedCode && x.UserId == parsedCode);

        if (relevantUserOrgUnit is null)
            return default;

        var relevantOrganizationUnit = await OrganizationUnitExRepository
            .GetAll()
            .FirstOrDefaultAsync(x => x.OrganizationUnit.Code.StartsWith(relevantUserOrgUnit.OrganizationUnit.Code));

        if (relevantOrganizationUnit?.DepartmentCode is not null)
        {
            OrganizationUnit department = await OrganizationUnitRepository
                .FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Code == relevantOrganizationUnit.DepartmentCode);

            if (department is not null)
                return (department.Id, null);
        }

        // No department found, we assign the alert to person i.e. the responsible/administrator
        User responsible = await GetResponsibleUserForTenantAsync(tenantId);

        // Falls back to the tenant's responsible user when the matched unit has no department code
        // or no unit or department is found.
        return (null, responsible.Id);
    }

    [AbpAuthorize(SosPermissions.TenantAlertsStartAlertAutomatically)]
    public async Task<SosAlertStartWorkflowDto[]> StartIntentedAlertsAsync(SosIntendedAlertsListInput input)
    {
        var allIntendedAlertTasks = await GetIntendedAlertsForTenantAsync(input);

        var result = new List<SosAlertStartWorkflowDto>();

        foreach (var sosAlertStartWorkflow in allIntendedAlertTasks)
        {
            try
            {
                // Case 1/2: Concern criteria has linked customer instead of organization unit (CriteriaManagingOrganizationUnitSelector)
                int tenantId = AbpSession.GetTenantId();
                Customer linkedCustomer = await ResolveProposedCustomer(tenantId, sosAlertStartWorkflow);

                if (linkedCustomer is not null)
                {
                    // An alert with a proposed customer that exists for this tenant is returned as
                    // it is; no workflow is started for it here.
                    result.Add(sosAlertStartWorkflow);

                    continue;
                }

                // Case 2/2: Nothing has been proposed for the concern Criteria. Therefore we try to find a department. If no department
                // is found they will assign the alert to the 'default' User with Duty "Zëvendës drejtori".
                (long? organizationUnitId, long? userId) = await ResolveDepartmentOrPersonAsync(tenantId, sosAlertStartWorkflow.Alert);

                // Neither a department nor a user was resolved, so the alert is left out of the
                // result.
                if (organizationUnitId is null && userId is null)
                {
                    continue;
                }

                if (organizationUnitId is not null)
                {
                    // Customer (Organization Unit) linked to the Criteria
                    sosAlertStartWorkflow.WorkflowPartyAlertAdd = new()
                    {
                        Code = $"{sosAlertStartWorkflow.Alert.CriteriaCode}/{DateTime.Now.Ticks}",
                        Customer = new()
                        {
                            Id = organizationUnitId.Value
                        }
                    };
                    result.Add(sosAlertStartWorkflow);

                    continue;
                }

                // By falling here, we have concluded that 'default' User (with duty 'Zëvendës Drejtori') is resposible for the Alert
                await PrepareAndStartWorkflowForPersonAsync(tenantId, sosAlertStartWorkflow);
            }
            catch (Exception ex)
            {

                // Rethrows unchanged, so one failing alert aborts the rest of the batch; workflows
                // already started for earlier alerts are not reversed here.
                throw;
            }
        }

        return result.ToArray();
    }

    private async Task<(long? organizationUnitId, long? userId)> ResolveDepartmentOrPersonAsync(int tenantId, SosAlertDto sosAlert)
    {
        return await GetRelevantDepartmentOrPersonAsync(tenantId, ObjectMapper.Map<SosAlert>(sosAlert));
    }

    private Task<Customer> ResolveProposedCustomer(int tenantId, SosAlertStartWorkflowDto sosAlert)
    {
        // Only a positive customer id counts as a proposal; a null party, null customer or
        // non-positive id yields a completed task with null.
        var response = (sosAlert.WorkflowPartyAlertAdd is not null &&
                        sosAlert.WorkflowPartyAlertAdd.Customer is not null &&
                        sosAlert.WorkflowPartyAlertAdd.Customer.Id > 0) switch
        {
            true => CustomerRepository.FirstOrDefaultAsync(tenantId, sosAlert.WorkflowPartyAlertAdd.Customer.Id),
            _ => Task.FromResult<Customer>(default)
        };

        return response;
    }

    /// <summary>
    /// Runs in a unit of work so the responsible-user lookup and the workflow start share one
    /// transaction scope.
    /// </summary>
    [Abp.Domain.Uow.UnitOfWork]
    public async Task PrepareAndStartWorkflowForPersonAsync(int tenantId, SosAlertStartWorkflowDto sosAlertStartWorkflow)
    {
        User user = await GetResponsibleUserForTenantAsync(tenantId);

        sosAlertStartWorkflow.WorkflowPartyAlertAdd = ObjectMapper.Map<SosAlertAddWorkflowPartyDto>(user);
        // The party code is the criteria code plus current ticks, the same pattern used for
        // department assignments.
        sosAlertStartWorkflow.WorkflowPartyAlertAdd.Code = $"{sosAlertStartWorkflow.Alert.CriteriaCode}/{DateTime.Now.Ticks}";

        await StartAlertWorkflowAsync(tenantId, sosAlertStartWorkflow);
    }

    private IRepository<SosAlert, long> SosAlertRepository => _sosAlertRepository;

    private IRepository<Customer, long> CustomerRepository => _customerRepository;

    private IRepository<Abp.Authorization.Users.UserOrganizationUnit, long> UserOrganizationUnitRepository => _userOrganizationUnitsRepository;

    public IRepository<OrganizationUnit, long> OrganizationUnitRepository { get; set; }

    public IRepository<Peltafen.Compliance.OrganizationUnitEx.OrganizationUnitDetails, long> OrganizationUnitExRepository { get; set; }

    public IRepository<SosAlertCriteria, long> SosCriteriaRepository { get; set; }

    public SqlExpressionEvaluator SqlExpressionEvaluator { get; set; }

    public SystemVariableExpressionEvaluator SystemVariableExpressionEvaluator { get; set; }

    /// <summary>
    /// The duty of the tenant's user that alerts go to when no department is found.
    /// </summary>
    private const string ResponsibleUserDuty = "Zëvendës drejtori";

    /// <summary>
    /// The tenant's latest alert raised by the criteria; null when there is none.
    /// </summary>
    private Task<SosAlert> ExistingAlertAsync(int tenantId, long criteriaId)
    {
        return _sosAlertRepository.GetAll()
            .Where(x => x.TenantId == tenantId && x.DueCriteriaId == criteriaId)
            .OrderByDescending(x => x.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// The tenant's user holding the duty (position) ResponsibleUserDuty in an organization unit.
    /// </summary>
    private async Task<User> GetResponsibleUserForTenantAsync(int tenantId)
    {
        var context = UnitOfWorkManager.Current.GetDbContext<Peltafen.Compliance.EntityFrameworkCore.ComplianceDbContext>();
        long? userId = await (
            from unitPosition in context.OrganizationUnitUserPositions
            join position in context.UserPositions on unitPosition.PositionId equals position.Id
            join user in context.Users on unitPosition.UserId equals user.Id
            where position.TenantId == tenantId && user.TenantId == tenantId && position.Name.ToLower() == ResponsibleUserDuty.ToLower()
            orderby unitPosition.Id
            select (long?)user.Id).FirstOrDefaultAsync();

        User responsible = userId is long id ? await _userManager.GetUserByIdAsync(id) : null;
        if (responsible is null)
            throw new SosException(L("SosAlert.Msg.ResponsibleUserNotFound", ResponsibleUserDuty));

        return responsible;
    }

    /// <summary>
    /// Starts the workflow of the alert (StartWorkflowOfAlert) and records the party it was started
    /// for on the alert; the start's outcome is written back to the DTO.
    /// </summary>
    private async Task StartAlertWorkflowAsync(int tenantId, SosAlertStartWorkflowDto sosAlertStartWorkflow)
    {
        SosAlert alert = await _sosAlertRepository.FirstOrDefaultAsync(x => x.Id == sosAlertStartWorkflow.Alert.Id && x.TenantId == tenantId);
        if (alert is null)
            throw new SosException(L("SosAlert.Msg.NotFound"));

        SosAlertStartWorkflowDto started = await StartWorkflowOfAlert(new Abp.Application.Services.Dto.EntityDto<long>(alert.Id));
        sosAlertStartWorkflow.Succeeded = started.Succeeded;
        sosAlertStartWorkflow.Message = started.Message;
        if (!started.Succeeded)
            throw new SosException(started.Message);

        alert.WorkflowParty = new SosAlertWorkflowParty
        {
            TenantId = tenantId,
            Code = sosAlertStartWorkflow.WorkflowPartyAlertAdd.Code,
            UserId = sosAlertStartWorkflow.WorkflowPartyAlertAdd.UserId,
        };
        await CurrentUnitOfWork.SaveChangesAsync();
    }
}
