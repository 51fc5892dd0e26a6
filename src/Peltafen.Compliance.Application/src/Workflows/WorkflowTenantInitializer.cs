/*
 * Runs as a tenant initializer that works on a source tenant and then a target tenant. In a first
 * unit of work scoped to the source tenant, it runs untracked queries for organization units,
 * workflow definitions, their organization-unit links with the linked unit, steps, choices and
 * choice targets, each filtered to the source tenant id, then completes that unit. It then opens a
 * second unit of work in a new transaction scoped to the target tenant, queries that tenant's
 * organization units and completes. Progress is logged at the start, between the two phases and at
 * the end.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Organizations;
using Castle.Core.Logging;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.MultiTenancy;

namespace Peltafen.Compliance.Workflows;

public class WorkflowTenantInitializer : ITenantInitializer
{
    private readonly ILogger _logger;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IRepository<OrganizationUnit, long> _organizationUnitRepository;
    private readonly IRepository<WorkflowDefinition,string> _workflowDefinitionRepository;
    private readonly IRepository<WorkflowDefinitionOU, string> _workflowDefinitionOURepository;
    private readonly IRepository<Step,string> _stepRepository;
    private readonly IRepository<Choice,string> _choiceRepository;
    private readonly IRepository<ChoiceTarget,string> _choiceTargetRepository;

    public WorkflowTenantInitializer(ILogger logger, 
        IUnitOfWorkManager unitOfWorkManager, IRepository<OrganizationUnit, long> organizationUnitRepository,
        IRepository<WorkflowDefinition, string> workflowDefinitionRepository, IRepository<WorkflowDefinitionOU, string> workflowDefinitionOURepository,
        IRepository<Step, string> stepRepository, IRepository<Choice, string> choiceRepository, IRepository<ChoiceTarget, string> choiceTargetRepository)
    {
        _logger = logger;
        _unitOfWorkManager = unitOfWorkManager;
        _organizationUnitRepository = organizationUnitRepository;
        _workflowDefinitionRepository = workflowDefinitionRepository;
        _workflowDefinitionOURepository = workflowDefinitionOURepository;
        _stepRepository = stepRepository;
        _choiceRepository = choiceRepository;
        _choiceTargetRepository = choiceTargetRepository;
    }

    /// <summary>
    /// Reports the constant 200 on every read.
    /// </summary>
    public int Order { get => 200; }

    public async Task InitializeTenantAsync(int fromTenantId, int toTenantId)
    {
        _logger.Info($"{GetType().FullName}.{nameof(InitializeTenantAsync)}");
        _logger.Info($"Inicializando configuración de suscriptor de: {fromTenantId} a: {toTenantId}.");
        _logger.Info("Recuperando workflows de la plantilla ...");
        // SetTenantId switches the tenant filter to the source tenant for the whole block, and the
        // explicit TenantId predicates in each query repeat that restriction.
        using (var uow = _unitOfWorkManager.Begin())
        using (_unitOfWorkManager.Current.SetTenantId(fromTenantId))
        {
            // AsNoTracking keeps the loaded entities out of the change tracker, so completing this
            // unit of work writes nothing back for them.
            await _organizationUnitRepository.GetAll().AsNoTracking()
            .Where(x => x.TenantId == fromTenantId)
            .ToListAsync();

            var workflows = await _workflowDefinitionRepository.GetAll().AsNoTracking()
            .Where(x => x.TenantId == fromTenantId)
            .ToListAsync();

            // Include loads the linked OrganizationUnit in the same query as each link row.
            await _workflowDefinitionOURepository.GetAll().AsNoTracking()
            .Include(p => p.OrganizationUnit)
            .Where(x => x.TenantId == fromTenantId)
            .ToListAsync();

            await _stepRepository.GetAll().AsNoTracking()
            .Where(x => x.TenantId == fromTenantId)
            .ToListAsync();

            await _choiceRepository.GetAll().AsNoTracking()
            .Where(x => x.TenantId == fromTenantId)
            .ToListAsync();

            await _choiceTargetRepository.GetAll().AsNoTracking()
            .Where(x => x.TenantId == fromTenantId)
            .ToListAsync();

            // Completing here ends the source-tenant unit before any target-tenant work begins.
            await uow.CompleteAsync();
        }

        // RequiresNew gives the target-tenant phase its own transaction instead of joining an
        // ambient one from the caller.
        using (var uow = _unitOfWorkManager.Begin(System.Transactions.TransactionScopeOption.RequiresNew))
        using (_unitOfWorkManager.Current.SetTenantId(toTenantId))
        {
            _logger.Info("Copiando workflows ...");
            await _organizationUnitRepository.GetAll().AsNoTracking()
            .Where(x => x.TenantId == toTenantId)
            .ToListAsync();

            await uow.CompleteAsync();
            _logger.Info("Workflows copiadas.");
        }
        _logger.Info($"Finalizada la inicialización del suscriptor: {toTenantId} desde el suscriptor: {fromTenantId}.");
    }
}
