/*
 * Serves the read side of the SOS alert workflow and one command. It handles a filtered, paged
 * alert list, selection lists for starting workflows or forcing alerts, case and account lookups,
 * customer documents, the routing destination of an alert's workflow, and marking an alert as
 * unusual. Every public method resolves the current tenant through GetCurrentTenantOrCrash and
 * scopes its queries to it, mostly through the ComplianceDbContext of the ambient unit of work or
 * through the injected repositories. The mark-as-unusual command first validates and saves its
 * changes to the alert, then records a task execution, enqueues a background job, and finally
 * flags that execution as enqueued.
 */
using Abp.Authorization;
using Abp.Collections.Extensions;
using Abp.Domain.Repositories;
using Abp.Dependency;
using Abp.Application.Services;
using Castle.Core.Logging;
using Abp.Application.Services.Dto;
using Abp.AutoMapper;
using Abp.BackgroundJobs;
using Microsoft.Data.SqlClient;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.People;
using Peltafen.Compliance.People.Customers;
using Peltafen.Compliance.SosModule.Parametrization;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.SosModule;
using System.Threading.Tasks;
using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Peltafen.Compliance.SosModule.Alerts;
using Abp.Localization;
using Abp.Linq.Extensions;
using Peltafen.Compliance.Agent;
using Abp.Configuration;
using Abp.Runtime.Session;
using Abp.MultiTenancy;
using Abp.Timing;
using Hangfire;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.IO;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.Storage;
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.SosModule.Universal;
using Abp.EntityFrameworkCore.Uow;
using Peltafen.Compliance.Users.Dto;
using Abp;

namespace Peltafen.Compliance.SosModule.Alerts
{
    public partial class SosAlertApplicationService : SosApplicationServiceBase, ISosAlertApplicationService, ITransientDependency
    {
        /// <summary>
        /// Builds a single database query over original alerts only (rows whose OriginalSosAlertId
        /// is null), applies every optional filter from the input, then sorts and pages it, maps
        /// the page to DTOs, and counts the full filtered set in a second query.
        /// </summary>
        [HttpPost]
        public async Task<SosAlertListOutput> GetAlertsForList(SosAlertListInput input)
        {
            var tenantId = GetCurrentTenantOrCrash();
            // When this is null the final where condition passes every alert. Otherwise an alert
            // is kept only if the relevant user id (the treating user, or its workflow's
            // responsible) is in this list.
            var customerIds = await GetCustomerIdsForUserIfApplicableAsync();

            // Needs an active unit of work, because Current is read directly and the context it
            // yields serves every subquery below.
            var dbContext = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            // The customer join is a left join, so alerts of people who are not customers stay in
            // the list with a null customer, while the person join is inner.
            // CurrentOrOriginalWorkflowId takes the alert's own workflow or, when it has none, the
            // workflow of its most recently treated derived alert that has one. For example, alert
            // 10 without a workflow whose derived alerts 11 and 12 carry workflows 5 and 7, with
            // 12 treated last, resolves to 7. initialWorkflowState is the earliest-created
            // matching workflow row and feeds MinWorkflowState, while currentWorkflowState is the
            // latest-created row among that workflow and its children and feeds the maximum-state
            // and responsible ranges. In the filters, an exact value overrides its range: with
            // Level 3 and MinLevel 5 only Level 3 applies. IsCompleted true keeps treated alerts,
            // false keeps untreated alerts whose workflow was not continued, and null keeps all.
            var query =
                from alert in dbContext.SosAlert.AsNoTracking().Where(x => x.TenantId == tenantId && x.OriginalSosAlertId == null)
                join customer in dbContext.Customers.AsNoTracking().Where(x => x.TenantId == tenantId) on alert.PersonId equals customer.PersonId into customers
                from customer in customers.DefaultIfEmpty()
                join person in dbContext.People.AsNoTracking().Where(x => x.TenantId == tenantId) on alert.PersonId equals person.Id
                let CurrentOrOriginalWorkflowId = alert.WorkflowInstanceId ?? dbContext.SosAlert.Where(x => x.TenantId == tenantId && x.OriginalSosAlertId == alert.Id && x.WorkflowInstanceId != null).OrderByDescending(x => x.TreatedOnUtc).Select(x => x.WorkflowInstanceId).FirstOrDefault()
                let ioWorkflow = dbContext.IOWorkflow.FirstOrDefault(x => x.TenantId == tenantId && x.Id == CurrentOrOriginalWorkflowId)
                let initialWorkflowState = dbContext.IOWorkflow.Where(x => x.TenantId == tenantId && x.Id == (alert.OriginalSosAlertId != null ? alert.WorkflowInstanceId : null) || x.ParentId != null && x.ParentId == alert.WorkflowInstanceId)
                    .OrderBy(x => x.CreatedOnUtc).FirstOrDefault()
                let currentWorkflowState = dbContext.IOWorkflow.Where(x => x.TenantId == tenantId && x.Id == CurrentOrOriginalWorkflowId || x.ParentId != null && x.ParentId == CurrentOrOriginalWorkflowId)
                    .OrderByDescending(x => x.CreatedOnUtc).FirstOrDefault()
                let clob = dbContext.SosAlertClobData.FirstOrDefault(x => x.AlertId == alert.Id)
                where
                    (string.IsNullOrWhiteSpace(input.AlertData) || clob.Payload.Contains(input.AlertData)) &&
                    (input.MinAlertNo == null || alert.AlertNo >= input.MinAlertNo) &&
                    (input.MaxAlertNo == null || alert.AlertNo <= input.MaxAlertNo) &&
                    (input.ExplicitConfigurationId == null || alert.AlertConfigurationId == input.ExplicitConfigurationId) &&
                    (input.CaseNumber == null || alert.CaseNumber == input.CaseNumber) &&
                    (input.Level == null || alert.Level == input.Level) &&
                    (input.Qualification == null || alert.Qualification == input.Qualification) &&
                    (input.IsForzable == null || alert.IsForzable == input.IsForzable) &&
                    (input.WorkflowStatusId == null || ioWorkflow.WorkflowStatusId == input.WorkflowStatusId) &&
                    (input.WorkflowResponsibleId == null || ioWorkflow.ResponsibleId == input.WorkflowResponsibleId) &&
                    (input.TypeOfPersonId == null || person.PersonType == input.TypeOfPersonId) &&
                    (input.DocumentNumber == null || person.Identification == input.DocumentNumber) &&
                    (input.Name == null || person.Name == input.Name) &&
                    (input.LastName == null || customer.ApellidoPaterno == input.LastName) &&
                    (input.Level != null || input.MinLevel == null || alert.Level >= input.MinLevel) &&
                    (input.Level != null || input.MaxLevel == null || alert.Level <= input.MaxLevel) &&
                    (input.Qualification != null || input.MinQualification == null || alert.Qualification >= input.MinQualification) &&
                    (input.Qualification != null || input.MaxQualification == null || alert.Qualification <= input.MaxQualification) &&
                    (input.WorkflowStatusId != null || input.MinWorkflowState == null || initialWorkflowState.WorkflowStatusId >= input.MinWorkflowState) &&
                    (input.WorkflowStatusId != null || input.MaxWorkflowState == null || currentWorkflowState.WorkflowStatusId <= input.MaxWorkflowState) &&
                    (input.WorkflowResponsibleId != null || input.MinWorkflowResponsibleId == null || currentWorkflowState.ResponsibleId >= input.MinWorkflowResponsibleId) &&
                    (input.WorkflowResponsibleId != null || input.MaxWorkflowResponsibleId == null || (int)currentWorkflowState.ResponsibleId <= input.MaxWorkflowResponsibleId) &&
                    (input.IsCompleted == null
                        || input.IsCompleted == true && alert.TreatedOnUtc != null
                        || input.IsCompleted == false && alert.WorkflowContinued == false && alert.TreatedOnUtc == null) &&
                    (input.MinCreationTime == null || alert.CreatedOnUtc >= input.MinCreationTime) &&
                    (input.MaxCreationTime == null || alert.CreatedOnUtc <= input.MaxCreationTime) &&
                    (input.MinTreatedOn == null || alert.TreatedOnUtc >= input.MinTreatedOn) &&
                    (input.MaxTreatedOn == null || alert.TreatedOnUtc <= input.MaxTreatedOn) &&
                    (customerIds == null || (customerIds != null && alert.Id == alert.OriginalSosAlertId ? customerIds.Contains(alert.TreatedByUserId!.Value) : customerIds.Contains(alert.WorkflowInstanceId != null ? ioWorkflow.ResponsibleId ?? 0 : alert.TreatedByUserId!.Value)))
                select new
                {
                    // OriginalSosAlertId falls back to the alert's own Id, so each row carries the
                    // id of its alert group. CaseNumber is null when no SosCase has that CaseNo.
                    // IsForzable in the output comes from the person's control-list rows (an
                    // active row sorts first, and no row yields false), not from the stored
                    // alert.IsForzable that the filter above tests.
                    alert.Id,
                    alert.AlertNo,
                    OriginalSosAlertId = alert.OriginalSosAlertId != null ? alert.OriginalSosAlertId : alert.Id,
                    alert.TenantId,
                    AlertData = clob.Payload,
                    alert.PersonId,
                    alert.Level,
                    alert.Qualification,
                    clob.Opinion,
                    ExplicitConfigurationId = alert.AlertConfigurationId,
                    alert.ValidationState,
                    alert.ValidationDate,
                    alert.ValidationReportId,
                    CreationTime = alert.CreatedOnUtc,
                    alert.CreatedOnUtc,
                    CreatorUserId = alert.CreatedByUserId,
                    CreatedByUser = new { Name = dbContext.Users.Where(x => x.Id == alert.CreatedByUserId).Select(x =>  x.Name + ' ' + x.Surname).FirstOrDefault() },
                    alert.ForzajeState,
                    alert.ForcedClosure,
                    WorkflowId = alert.WorkflowInstanceId,
                    alert.WorkflowContinued,
                    alert.WorkflowContinuedStarted,
                    alert.TreatedByUserId,
                    alert.TreatedOnUtc,
                    alert.ChangedInformationJson,
                    CaseNumber = (long?)dbContext.SosCase.FirstOrDefault(x => x.CaseNo == alert.CaseNumber).CaseNo,
                    IsForzable = (dbContext.ControlList.Where(x => x.PersonId == alert.PersonId).Select(x => (bool?)x.Active).OrderByDescending(x => x == true ? 1 : 0).FirstOrDefault()) ?? false
                };

            // A non-empty FlaggedAlerts narrows the list to those alert ids. Sorting is a Dynamic
            // LINQ string, so it must name members of the projection above. AsSplitQuery lets EF
            // run the included data in separate SQL statements, and PageBy applies the input's
            // skip and take.
            var data = query
                .WhereIf(input.FlaggedAlerts.Length > 0, x => input.FlaggedAlerts.Contains(x.Id))
                .OrderBy(input.Sorting).AsSplitQuery()
                .PageBy(input);

            // Rows are read as dynamic, so every e.Member access is bound at run time. Renaming a
            // member of the projection without changing it here fails with a runtime binder error
            // only when this code executes, not at compile time.
            SosAlertListDto[] dtos = (await data.ToArrayAsync<dynamic>()).Select(e =>
            {
                SosAlertListDto dto = new SosAlertListDto();
                // Only the creator's display name is available from the projection, which joins
                // Name and Surname with a space; the email gets a fixed placeholder string.
                dto.CreatedByUser = new UserDto
                    ()
                {
                    Name = e.CreatedByUser!.Name,
                    EmailAddress = "N/N"
                };
                dto.CaseNumber = e.CaseNumber;
                dto.IsForzable = e.IsForzable;
                dto.OriginalSosAlertId = e.OriginalSosAlertId;
                dto.AlertNo = e.AlertNo;
                dto.ChangedInformationJson = e.ChangedInformationJson;
                dto.CreationTime = e.CreationTime;
                dto.CreatorUserId = e.CreatorUserId;
                dto.WorkflowId = e.WorkflowId;
                dto.WorkflowContinued = e.WorkflowContinued;
                dto.WorkflowContinuedStarted = e.WorkflowContinuedStarted;
                dto.ExplicitConfigurationId = e.ExplicitConfigurationId;
                dto.ForzajeState = e.ForzajeState;
                dto.ForcedClosure = e.ForcedClosure;
                dto.TreatedByUserId = e.TreatedByUserId;
                dto.TreatedOnUtc = e.TreatedOnUtc;
                dto.Level = e.Level;
                dto.Qualification = e.Qualification;
                dto.Opinion = e.Opinion;
                dto.PersonId = e.PersonId;
                dto.TenantId = e.TenantId;
                dto.Id = e.Id;
                dto.AlertData = e.AlertData;
                dto.ValidationState = e.ValidationState;
                dto.ValidationDate = e.ValidationDate;
                dto.ValidationReportId = e.ValidationReportId;
                return dto;
            }).ToArray();

            // Repeats the FlaggedAlerts filter but drops sorting and paging, so the total covers
            // every match, not just the current page, and the pager can compute page counts from
            // it.
            var totalCount = await query.WhereIf(input.FlaggedAlerts.Length > 0, x => input.FlaggedAlerts.Contains(x.Id)).CountAsync();

            return new SosAlertListOutput(totalCount, dtos);
        }

        [HttpPost]
        public async Task<SosAlertConfigurationDto[]> GetAlertsForSelect()
        {
            // Returns the tenant's non-deleted alert configurations ordered by name, mapped to
            // DTOs for a selection list.
            var tenantId = GetCurrentTenantOrCrash();

            var items = await UnitOfWorkManager
                .Current
                .GetDbContext<ComplianceDbContext>()
                .SosAlertConfiguration
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToArrayAsync();

            return ObjectMapper.Map<SosAlertConfigurationDto[]>(items);
        }

        /// <summary>
        /// Reads the alert's opinion and its payload in two separate queries on the same clob
        /// table, plus its origin operations. Each stored OperationKind must be a member name of
        /// SosAlertOriginOperationKind, or Enum.Parse throws while rows are materialized. A missing
        /// clob row or null column is replaced by a fixed Spanish placeholder message, so the
        /// caller never receives null text.
        /// </summary>
        private async Task<SosAlertOriginInformation> GetAlertOriginInformationAsync(ComplianceDbContext cntx, int? tenantId, long alertId)
        {
            var opinion = await cntx
                .SosAlertClobData
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && x.AlertId == alertId)
                .Select(x => x.Opinion)
                .FirstOrDefaultAsync();

            var originOperations = await cntx
                .SosAlertOriginOperation
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && x.AlertId == alertId)
                .Select(x => new SosAlertStartWorkflowOriginOperationDto
                {
                    OperationId = x.OperationId,
                    OperationKind = Enum.Parse<SosAlertOriginOperationKind>(x.OperationKind),
                    OperationNumber = x.OperationNumber,
                    OperationDate = x.OperationDate,
                    OperationAmount = x.OperationAmount,
                    OperationCurrency = x.OperationCurrency,
                    OperationDescription = x.OperationDescription,
                    ApplicationNumber = x.ApplicationNumber,
                    CountryAccountOrigin = x.CountryAccountOrigin,
                    CountryAccountDestination = x.CountryAccountDestination
                })
                .ToArrayAsync();

            var alertSectionData = await cntx
                .SosAlertClobData
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && x.AlertId == alertId)
                .Select(x => x.Payload)
                .FirstOrDefaultAsync();

            return new SosAlertOriginInformation(
                opinion ?? "El alerta no tiene opiniones.",
                originOperations,
                alertSectionData ?? "No existe la sección de datos del alerta.");
        }

        /// <summary>
        /// Returns the intended alerts that can still start a workflow: untreated, not
        /// force-closed, and not yet continued, ordered by AlertNo. Ids in the input that fail
        /// these conditions or belong to another tenant are dropped without error.
        /// </summary>
        [HttpPost]
        public async Task<SosAlertStartWorkflowDto[]> GetAlertsWithMissingWorkflowFromUserIntended(SosIntendedAlertsListInput input)
        {
            var userId = GetCurrentUserIdOrCrash();
            var tenantId = GetCurrentTenantOrCrash();
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();

            // Ids of the tenant's non-closure workflow statuses, loaded once and inlined into the
            // main query as a constant list.
            var openStates = await cntx.IOWorkflowStatus.AsNoTracking()
                .Where(x => x.TenantId == tenantId && x.IsClosure == false)
                .Select(x => x.Id).ToArrayAsync().ConfigureAwait(false);

            // For an original alert, CurrentSosRelevantStates gathers the workflows aggregated on
            // the alert itself. For a derived alert, it gathers those aggregated on the alert or
            // on its original, and labels each workflow "Incidencia" when it belongs to the alert
            // and "Alerta" when it belongs to the original. Each workflow is further kept only
            // when its id appears in openStates.
            SosAlertStartWorkflowDto[] dtos = await _sosAlertRepository
                .GetAllIncluding(x => x.AlertConfiguration, x => x.Person, x => x.CreatedByUser, x => x.TreatedByUser)
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && x.TreatedOnUtc == null && x.ForcedClosure == false && input.IntendedAlerts.Contains(x.Id) && x.WorkflowContinued == false)
                .OrderBy(x => x.AlertNo)
                .Select(x => new SosAlertStartWorkflowDto
                {
                    CurrentSosRelevantStates = cntx.IOWorkflow.Select(worfklow => new { worfklow.TenantId, worfklow.Id, worfklow.AggregateId })
                        .Where(workflow => x.OriginalSosAlertId != null || workflow.TenantId == tenantId && workflow.AggregateId == x.Id)
                        .Where(workflow => x.OriginalSosAlertId == null || workflow.TenantId == tenantId && (workflow.AggregateId == x.Id || workflow.AggregateId == x.OriginalSosAlertId))
                        .GroupJoin(cntx.IOWorkflowStatus, workflow => workflow.Id, workflowState => workflowState.WorkflowId, (workflow, workflowStates) => new { Workflow = workflow, WorkflowStates = workflowStates })
                        .Where(workflowAndWorkflowState => openStates.Contains(workflowAndWorkflowState.Workflow.Id))
                        .Select(workflowAndWorkflowState => new { Id = workflowAndWorkflowState.Workflow.Id, AggregatedName = workflowAndWorkflowState.Workflow.AggregateId == x.Id ? "Incidencia" : "Alerta" })
                        .ToList(),
                    ExplicitConfigurationId = x.AlertConfigurationId,
                    ExplicitConfigurationName = x.AlertConfiguration == null ? null : x.AlertConfiguration.Name,
                    AlertData = cntx.SosAlertClobData.Where(clob => clob.AlertId == x.Id).Select(clob => clob.Payload).FirstOrDefault(),
                    CreationTime = x.CreatedOnUtc,
                    CreatorUserId = x.CreatedByUserId,
                    Id = x.Id,
                    Level = x.Level,
                    OriginalSosAlertId = x.OriginalSosAlertId,
                    AlertNo = x.AlertNo,
                    TenantId = x.TenantId,
                    TreatedByUserId = x.TreatedByUserId,
                    TreatedOnUtc = x.TreatedOnUtc,
                    WorkflowId = x.WorkflowInstanceId,
                    WorkflowContinued = x.WorkflowContinued
                }).ToArrayAsync();

            return dtos;
        }

        /// <summary>
        /// Looks a case up by its primary key within the tenant and returns only its id and cover
        /// for editing. A missing case raises a localized user-facing error.
        /// </summary>
        [HttpGet]
        public async Task<SosCaseCoverEditInput> GetCaseCoverEditInput(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            var soscase = await _sosCaseRepository
                .GetAll()
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

            if (soscase == null)
            {
                throw new UserFriendlyException(L("SosCase.Msg.NotFound"));
            }

            return new SosCaseCoverEditInput
            {
                Id = soscase.Id,
                Cover = soscase.Cover
            };
        }

        /// <summary>
        /// Unlike the cover lookup, this finds the case by its CaseNo, not its Id. It then attaches
        /// the case's alerts ordered by Id, excluding the case's own original alert.
        /// </summary>
        [HttpGet]
        public async Task<SosCaseDto> GetCaseWithAlertsWithoutOriginal(long caseNumber)
        {
            var tenantId = GetCurrentTenantOrCrash();

            var soscase = await _sosCaseRepository
                .GetAll()
                .AsNoTracking()
                .Include(p => p.CreatedByUser)
                .Include(p => p.ClosedByUser)
                .FirstOrDefaultAsync(x => x.CaseNo == caseNumber && x.TenantId == tenantId);

            if (soscase == null)
            {
                throw new UserFriendlyException(L("SosCase.Msg.NotFound"));
            }

            var dto = ObjectMapper.Map<SosCaseDto>(soscase);

            var alerts = await _sosAlertRepository
                .GetAll()
                .AsNoTracking()
                .Include(p => p.CreatedByUser)
                .Include(p => p.TreatedByUser)
                .Where(x => x.CaseNumber == soscase.CaseNo && x.TenantId == tenantId && x.Id != soscase.OriginalAlertId)
                .OrderBy(x => x.Id)
                .ToArrayAsync();

            dto.Alerts = ObjectMapper.Map<SosAlertDto[]>(alerts);

            return dto;
        }

        /// <summary>
        /// Verifies that the person belongs to the tenant, raising an error from the People
        /// localization source if not, then returns the person's account links with account type,
        /// relation and signer type loaded, ordered by account number.
        /// </summary>
        [HttpGet]
        public async Task<SosCuentaPersonDto[]> GetCuentasForPerson(long personId)
        {
            var tenantId = GetCurrentTenantOrCrash();

            var person = await _personRepository
                .GetAll()
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == personId && x.TenantId == tenantId);

            if (person == null)
            {
                throw new UserFriendlyException(LocalizationManager.GetString("People", "Person.Msg.NotFound"));
            }

            var q = _sosCuentaPersonRepository
                .GetAll()
                .Include(x => x.Cuenta)
                .ThenInclude(p => p.TipoCuenta)
                .Include(x => x.TipoRelacion)
                .Include(x => x.TipoFirmante)
                .AsNoTracking()
                .Where(x => x.PersonId == person.Id && x.TenantId == tenantId);

            var cuentaPersons = await q
                .OrderBy(x => x.Cuenta!.NumeroCuenta)
                .ToArrayAsync();

            return ObjectMapper.Map<SosCuentaPersonDto[]>(cuentaPersons);
        }

        /// <summary>
        /// Returns the intended alerts that are untreated and not force-closed, ordered by AlertNo.
        /// Unlike the workflow-start list, this one does not require WorkflowContinued to be false,
        /// and unmatched ids are dropped.
        /// </summary>
        [HttpPost]
        public async Task<SosAlertDto[]> GetForzableAlertsFromUserIntended(SosIntendedAlertsListInput input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            var q = _sosAlertRepository
                .GetAll()
                .Include(x => x.AlertConfiguration)
                .Include(x => x.Person)
                .Include(x => x.CreatedByUser)
                .Include(x => x.TreatedByUser)
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && x.TreatedOnUtc == null && x.ForcedClosure == false && input.IntendedAlerts.Contains(x.Id));

            var items = await q
                .OrderBy(x => x.AlertNo)
                .ToArrayAsync();

            return ObjectMapper.Map<SosAlertDto[]>(items);
        }

        /// <summary>
        /// The organizational unit (and, in account-officer mode, the user) that the alert's
        /// workflow is routed to, by the configuration's mapping mode, as the alert generation
        /// does; (null, null) when a required id or row is missing.
        /// </summary>
        private async Task<(long? OrganizationUnitId, long? UserId)> GetJobDestinationAsync(int tenantId, SosAlert alert)
        {
            // Resolves a company-level unit when withSucursal is false, requiring a detail row
            // whose SucursalId is null, and a branch-level unit otherwise. It returns null when a
            // required id is missing or no row matches. For example, company 4 without a branch
            // matches only the row with EmpresaId 4 and a null SucursalId.
            async Task<long?> OuOfAsync(int? empresaId, int? sucursalId, bool withSucursal)
            {
                if (empresaId == null || (withSucursal && sucursalId == null))
                    return null;

                var ou = await _organizationUnitDetailsRepository.GetAll().AsNoTracking()
                    .Where(x => x.TenantId == tenantId && x.EmpresaId == empresaId && (withSucursal ? x.SucursalId == sucursalId : x.SucursalId == null))
                    .Select(x => (long?)x.OrganizationUnitId)
                    .FirstOrDefaultAsync();
                return ou;
            }

            // The null-forgiving operator only silences the compiler, so the alert must be loaded
            // with its AlertConfiguration, or this line throws a NullReferenceException.
            switch (alert.AlertConfiguration!.WorkflowMappingMode)
            {
                case SosWorkflowMappingMode.OficialCuentaCliente:
                    // Takes the account officer from the person's first non-deleted customer row
                    // in the tenant.
                    var oficialCuentaId = await _customerRepository.GetAll().AsNoTracking()
                        .Where(x => x.TenantId == tenantId && x.PersonId == alert.PersonId && !x.IsDeleted)
                        .Select(x => x.OficialCuentaUserId)
                        .FirstOrDefaultAsync();
                    // The pattern accepts only a non-null, positive officer id, so 0 and null both
                    // fall through to (null, null).
                    if (oficialCuentaId is long userId and > 0)
                    {
                        // The officer must belong to exactly one unit, else the unit is ambiguous.
                        var ous = await _userOrganizationUnitsRepository.GetAll().AsNoTracking()
                            .Where(x => x.TenantId == tenantId && x.UserId == userId)
                            .Select(x => x.OrganizationUnitId)
                            .ToListAsync();
                        if (ous.Count == 1)
                            return (ous[0], userId);
                    }
                    return (null, null);

                case SosWorkflowMappingMode.EmpresaOperacion:
                    return (await OuOfAsync(alert.EmpresaOperacionId, null, false), null);

                case SosWorkflowMappingMode.EmpresaPersona:
                    return (await OuOfAsync(alert.EmpresaPersonaId, null, false), null);

                case SosWorkflowMappingMode.GrupoEmpresaSucursalOperacion:
                    return (await OuOfAsync(alert.EmpresaOperacionId, alert.SucursalOperacionId, true), null);

                case SosWorkflowMappingMode.GrupoEmpresaSucursalPersona:
                    return (await OuOfAsync(alert.EmpresaPersonaId, alert.SucursalPersonaId, true), null);

                default:
                    return (null, null);
            }
        }

        /// <summary>
        /// Lists the documents of the alert person's customer that are not deleted and have a
        /// stored binary object, each with its document type. A missing alert raises an error,
        /// while a person who is not a customer yields an empty array.
        /// </summary>
        [HttpGet]
        public async Task<CustomerDocumentDto[]> GetSelectableCustomerDocuments(long alertId)
        {
            var tenantId = GetCurrentTenantOrCrash();

            var alert = await _sosAlertRepository
                .GetAll()
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == alertId && x.TenantId == tenantId);

            if (alert == null)
            {
                throw new UserFriendlyException(L("SosAlertApplicationService.Msg.Alert.NotFound"));
            }

            // This lookup matches on PersonId alone and returns the first customer found.
            var customer = await _customerRepository
                .GetAll()
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.PersonId == alert.PersonId);

            if (customer == null)
            {
                return Array.Empty<CustomerDocumentDto>();
            }

            var documents = await _customerDocumentRepository
                .GetAll()
                .AsNoTracking()
                .Include(x => x.DocumentType)
                .Where(x => x.CustomerId == customer.Id && !x.IsDeleted && x.BinaryObjectId != null)
                .ToListAsync();

            return ObjectMapper.Map<CustomerDocumentDto[]>(documents);
        }

        /// <summary>
        /// Validates the request, marks the alert unusual and locks its qualification, optionally
        /// appends an opinion, saves, and then queues MarkAlertAsUnusualJob to adjust the
        /// statistics of the selected operations.
        /// </summary>
        [HttpPost]
        public async Task MarkAlertAsUnusualAndRemoveOperationsFromStatistics(SosMarkAlertAsUnusualInput input)
        {
            // This check runs before any database access, so an empty selection never touches the
            // alert.
            if (input.OperationIds.Length == 0)
            {
                throw new ArgumentException("input.SelectedIds cannot be empty.");
            }

            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();

            var user = AbpSession.ToUserIdentifier();

            var tenantId = GetCurrentTenantOrCrash();
            var tenant = await TenantManager.FindByIdAsync(tenantId) ?? throw new UserFriendlyException($"Suscriptor: {tenantId} no encontrado.");
            // The alert is loaded with tracking so the qualification change below can be saved.
            // The tenant is compared after loading, and an alert from another tenant is reported
            // as not found.
            var alert = await cntx.SosAlert.FirstOrDefaultAsync(x => x.Id == input.AlertId);

            if (alert == null || alert.TenantId != tenantId)
            {
                throw new UserFriendlyException(L("SosAlert.Msg.NotFound"));
            }

            var originOperations = await cntx
                .SosAlertOriginOperation
                .AsNoTracking()
                .Where(x => x.AlertId == input.AlertId && x.OperationKind == input.OperationKind && input.OperationIds.Contains(x.OperationId))
                .ToListAsync();

            // Each requested id must match one origin operation of this alert with the given kind.
            // Duplicates also fail: ids [7, 7] match one row, and 1 differs from 2, so the call
            // throws.
            if (originOperations.Count != input.OperationIds.Length)
            {
                throw new InvalidOperationException("Received identfiers might be tampered");
            }

            // Skipped only when the alert is already Unusual and its qualification is locked. The
            // log entry is built before the qualification is overwritten, so it records the old
            // value next to Unusual.
            if (alert.Qualification != SosAlertQualification.Unusual || alert.DisableQualificationChange == false)
            {
                cntx.SosAlertSystemLog.Add(new SosAlertSystemLog
                {
                    TenantId = alert.TenantId,
                    AlertId = alert.Id,
                    LogKind = "Informative",
                    LogData = L("SosAlert.SystemLog.Treatment.HardMarkedAsUnusualWithStatisticsAdjustment",
                        L("SosAlertQualification." + Enum.GetName(typeof(SosAlertQualification), alert.Qualification)),
                        L("SosAlertQualification." + Enum.GetName(typeof(SosAlertQualification), SosAlertQualification.Unusual)))
                });
                alert.Qualification = SosAlertQualification.Unusual;
                alert.DisableQualificationChange = true;
                cntx.SosAlert.Update(alert);
            }

            if (input.AppendOpinionToAlertOpinion)
            {
                var alertClobData = await cntx.SosAlertClobData.FirstOrDefaultAsync(x => x.AlertId == alert.Id);

                var opinion = alertClobData?.Opinion ?? "";
                // A newline is inserted only when an opinion already exists: an existing "A" plus
                // input "B" gives "A\nB", while an empty existing opinion gives just "B".
                opinion += (opinion.IsPresent() == false ? "" : "\n") + input.Opinion;
                // The log records both the previous opinion (empty when there was no clob row) and
                // the combined text.
                cntx.SosAlertSystemLog.Add(new SosAlertSystemLog
                {
                    TenantId = alert.TenantId,
                    AlertId = alert.Id,
                    LogKind = "OpinionChanged",
                    LogData = L("SosAlert.SystemLog.Treatment.OpinionChanged", alertClobData?.Opinion ?? "", opinion)
                });
                // An alert without a clob row gets a new row holding only the opinion, so later
                // reads find it.
                if (alertClobData != null)
                {
                    alertClobData.Opinion = opinion;
                    cntx.SosAlertClobData.Update(alertClobData);
                }
                else
                {
                    cntx.SosAlertClobData.Add(new SosAlertClobData()
                    {
                        AlertId = alert.Id,
                        TenantId = tenantId,
                        Opinion = opinion
                    });
                }
            }

            // Flushes the qualification, log and opinion changes to the database before the
            // execution record is created and the job is enqueued.
            await CurrentUnitOfWork.SaveChangesAsync();

            // Creates the task-status execution that the job reports against. Its id travels in
            // the job arguments.
            var executionId = _taskStatusService.CreateExecution(tenantId, user.UserId, "Sos.MarkAlertAsUnusualJob", L("MarkAlertAsUnusualJob.FriendlyName"), false);

            // OriginOperationIds carries the primary keys of the matched origin-operation rows,
            // not the operation ids sent by the caller. Rows with Id 31 and 32 become "31,32".
            var args = new JobArgs
            {
                ExecutionId = executionId,
                TenantId = tenant.Id,
                TenantName = tenant.TenancyName,
                User = user,
                Args = new JobArgCollection
                {
                    new JobArg
                    {
                        Name = nameof(input.Opinion), Value = input.Opinion
                    },
                    new JobArg
                    {
                        Name = "OriginOperationIds", Value = string.Join(",", originOperations.Select(x => x.Id))
                    }
                }
            };

            var jobId = await BackgroundJobManager.EnqueueAsync<MarkAlertAsUnusualJob, JobArgs>(args, priority: BackgroundJobPriority.Normal);

            // Stores the background job's id on the execution, so the task status can be linked to
            // the queued job.
            _taskStatusService.SetExecutionEnqueued(args.TenantId, args.ExecutionId, jobId.ToString());
        }
    }
}
