/*
 * Runs a tenant-scoped workflow engine over Entity Framework Core. Definitions are read from
 * relational tables into a WorkflowDefinitionInfo tree, checked, and stored as a JSON snapshot on
 * each new workflow instance; forwarding, backing, postponing and reassigning then read that
 * snapshot rather than the live definition. Jobs form a chain through PrevJobId: each move closes
 * the current job and adds new jobs that point back at it. Methods marked [UnitOfWork] only stage
 * changes on the provider's context and never call SaveChanges themselves, while StartWorkflow
 * writes rows at once with raw insert commands on a context the caller supplies, and
 * DeleteWorkflowInstanceAsync runs raw deletes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Data.Common;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Organizations;
using Abp.UI;
using Abp.Auditing;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.Extensions;
using Abp.ObjectMapping;
using Abp.Localization;
using Abp.Timing;
using Abp.Runtime.Session;
using Abp.Authorization.Users;
using Castle.Core.Logging;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;


namespace Peltafen.Compliance.Workflows
{
    /// <summary>
    /// Workflow engine.
    /// </summary>
    public class WorkflowManager : ITransientDependency
    {
        /// <summary>
        /// Used only by StartWorkflow, to log each raw insert command before it runs.
        /// </summary>
        private readonly ILogger _logger;
        private readonly IAbpSession _session;
        private readonly IObjectMapper _objectMapper;
        private readonly ILocalizationManager _localizationManager;
        /// <summary>
        /// Yields the context of the current unit of work, so every method called inside one unit
        /// of work stages its changes on the same context.
        /// </summary>
        private readonly IDbContextProvider<ComplianceDbContext> _dbContextProvider;
        /// <summary>
        /// Turns InsertStatement descriptions into database commands; only StartWorkflow uses it.
        /// </summary>
        private readonly SqlServerInsertCmdBuilder _insertCmdBuilder;


        /// <summary>
        /// The insert builder is built here rather than injected, so each manager instance gets its
        /// own builder.
        /// </summary>
        public WorkflowManager(
            ILogger logger,
            IAbpSession session,
            IObjectMapper objectMapper,
            ILocalizationManager localizationManager,
            IDbContextProvider<ComplianceDbContext> dbContextProvider)
        {
            _logger = logger;
            _session = session;
            _objectMapper = objectMapper;
            _localizationManager = localizationManager;
            _dbContextProvider = dbContextProvider;
            _insertCmdBuilder = new SqlServerInsertCmdBuilder();
        }


        /// <summary>
        /// Resolves text from the "Workflows" localization source. Several keys are format strings
        /// that later get a step or unit name through string.Format.
        /// </summary>
        private string L(string name)
        {
            return _localizationManager.GetString("Workflows", name);
        }


        /// <summary>
        /// Back a job (work packet).
        /// </summary>
        /// <param name="backInfo">Back info.</param>
        [UnitOfWork]
        public async Task BackAsync(BackStep backInfo)
        {
            // A null argument is a programming error, so it gets ArgumentNullException rather than
            // the localized ValidationException used for missing data.
            if (backInfo == null) { throw new ArgumentNullException(nameof(backInfo)); }
            // The session tenant filters only the first job lookup. The instance and the previous
            // job are then found by the ids stored on that job.
            int tenantId = _session.GetTenantId();
            // The same truncated timestamp is used both as the new job's creation time and as the
            // old job's treated time, so the two rows match exactly.
            var currentDate = Clock.Now.Truncate(); // Fix microsoft sql server datetime precision!
            var dbc = _dbContextProvider.GetDbContext();
            // Tracked query: the changes made to fromJob further down are saved when the unit of
            // work completes.
            var fromJob = await dbc.Jobs
                .FirstOrDefaultAsync(x => x.Id == backInfo.JobId && x.TenantId == tenantId);
            if (fromJob == null) { throw new ValidationException(L("Workflows.FromJob.NotFound")); }
            var instance = await dbc.WorkflowInstances
                .FirstOrDefaultAsync(x => x.Id == fromJob.InstanceId);
            if (instance == null) { throw new ValidationException(L("Workflows.WorkflowInstance.NotFound")); }
            // The target is the job before fromJob in the chain. A first job made by StartAsync
            // has no PrevJobId, so it cannot be backed and this check throws BackToJob.NotFound.
            var backToJob = await dbc.Jobs
                .FirstOrDefaultAsync(x => x.Id == fromJob.PrevJobId);
            if (backToJob == null) { throw new ValidationException(L("Workflows.BackToJob.NotFound")); }
            // Counts non-deleted units of this tenant that have the previous job's OU id. A count
            // of zero means that unit is deleted or belongs to another tenant, and the back is
            // refused.
            var backToJobOuExists = await dbc.OrganizationUnits
                .CountAsync(x => x.Id == backToJob.AssignedOUId && x.TenantId == tenantId && x.IsDeleted == false);
            if (backToJobOuExists == 0) // Si el job está con assignación manual (no manager), es necesario que tenga 
            {                           // persona asignada y que ambos pertenezcan a un mismo ou tratamiento.
                throw new ValidationException(L("Workflows.Val.Backing.OUTratamientoInvalid"));
            }
            // Deserializar definición para fecha de expiración del job por este step.
            var def = instance.SerializedDefinition.DeserializeFromJson<WorkflowDefinitionInfo>();
            // First, not FirstOrDefault: a snapshot without this step id throws
            // InvalidOperationException. The new job expires DaysToExpiration days after local
            // midnight today; for example, 3 days set on the 10th gives midnight of the 13th. When
            // the value is null the job has no expiration.
            var step = def.Steps.First(x => x.Id == backToJob.StepId);

            // Agregar nuevo job de retorno.
            dbc.Jobs.Add(new Job
            {
                Id = Guid.NewGuid().ToString(),
                InstanceId = instance.Id,
                PrevJobId = fromJob.Id,
                AssignedToManager = backToJob.AssignedToManager,
                AssignedOUId = backToJob.AssignedOUId,
                AssignedUserId = backToJob.TreatedByUserId, // La misma persona que tomó y trató el job.
                AssigneeUserId = _session.UserId,
                State = JobState.New,
                Priority = backToJob.Priority,
                CreatedOnUtc = currentDate,
                CreatedByUserId = _session.UserId,
                ExpirationDate = step.DaysToExpiration.HasValue ? DateTime.Today.AddDays((double)step.DaysToExpiration.Value) : (DateTime?)null,
                StepId = step.Id,
                TenantId = tenantId
            });
            // Actualizar job actual a cerrado.
            fromJob.State = JobState.Closed;
            // Marks the closed job as one that was sent back. ForwardAsync and PosponeAsync close
            // jobs without setting this flag.
            fromJob.Returned = true;
            fromJob.TreatedOnUtc = currentDate;
            fromJob.TreatedByUserId = _session.UserId;
            // The back comment is stored on the job being closed, not on the new job.
            fromJob.Comment = backInfo.Comment;
            // Este debiera estar tomado por el mismo usuario, pero por precaución restablecemos la toma en caso contrario.
            fromJob.TakenAtUtc = null;
            // Releasing the take means the closed job holds no lock on any user.
            fromJob.TakenByUserId = null;
            // Update marks the whole entity as modified, so every column is written on save.
            dbc.Jobs.Update(fromJob);
        }


        /// <summary>
        /// Checks every target of a choice before ForwardAsync creates any job, so one invalid
        /// target stops the whole forward. A target is invalid when its step's treatment OU is
        /// missing or deleted for the session tenant.
        /// </summary>
        private async Task EnsureChoiceValidityForForwardingAsync(ComplianceDbContext dbc, WorkflowDefinitionInfo def, ChoiceInfo choice)
        {
            int tenantId = _session.GetTenantId();
            // One parent exception gathers a child error per invalid target, so the caller sees
            // every bad step at once rather than only the first.
            var ex = new ValidationException(L("Workflows.Val.Forwarding"));
            foreach (var target in choice.Targets)
            {
                // First throws InvalidOperationException when the snapshot has no step for the
                // target id; only OU problems become validation errors.
                var step = def.Steps.First(x => x.Id == target.TargetStepId);
                var ouExists = await dbc.OrganizationUnits.CountAsync(x => x.Id == step.OUTratamientoId && x.TenantId == tenantId && x.IsDeleted == false);
                if (ouExists == 0)
                {
                    var ve = new ValidationException(string.Format(L("Workflows.Val.Forwarding.OUTratamientoInvalid"), step.Name));
                    ex.Errors.Add(ve);
                }
            }
            // With no errors the parent exception is dropped and the method just returns.
            if (ex.Errors.Count > 0)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Ensures workflow definition is valid for start.
        /// Throws if definition is not valid.
        /// </summary>
        /// <param name="def">Definition.</param>
        public void EnsureDefinitionIsValidForStart(ComplianceDbContext dbc, WorkflowDefinitionInfo def)
        {
            // The first two checks are exclusive: a definition that is not approved reports only
            // that error, and one with no initial step reports only that. The step and OU checks
            // run only after both pass, and they add to the same exception.
            var ex = new ValidationException(string.Format(L("Workflows.Val.Starting"), def.Name));
            if (def.State != DefinitionState.Approved)
            {
                ex.Errors.Add(new ValidationException(L("Workflows.Val.Starting.NotApproved")));
            }
            else if (String.IsNullOrWhiteSpace(def.InitialStepId))
            {
                ex.Errors.Add(new ValidationException(L("Workflows.Val.Starting.NoInitialStep")));
            }
            else
            {
                // A missing initial step is recorded, but the loops still run so that OU errors
                // are reported too.
                if (!def.Steps.Any(x => x.Id == def.InitialStepId))
                {
                    ex.Errors.Add(new ValidationException(L("Workflows.Val.Starting.InitialStepNotFound")));
                }
                foreach (var ou in def.OrganizationUnits)
                {
                    // One synchronous query per workflow OU, matched by id and the IsDeleted flag.
                    bool ousExists = dbc.OrganizationUnits.Any(x => x.Id == ou.OrganizationUnitId && x.IsDeleted == false);
                    if (!ousExists)
                    {
                        string message = string.Format(L("Workflows.Val.Starting.WorkflowOUTratamientoInvalid"), ou.OrganizationUnitName);
                        ex.Errors.Add(new ValidationException(message));
                    }
                }
                foreach (var step in def.Steps)
                {
                    // Each step's treatment OU must still exist. A step whose OU id is not in the
                    // table adds an error naming the step.
                    bool ouExists = dbc.OrganizationUnits.Any(x => x.Id == step.OUTratamientoId && x.IsDeleted == false);
                    if (!ouExists)
                    {
                        string message = string.Format(L("Workflows.Val.Starting.StepOUTratamientoInvalid"), step.Name);
                        ex.Errors.Add(new ValidationException(message));
                    }
                }
            }
            // Called by IsValidForStartAsync, StartWorkflow and StartAsync. Only the last two let
            // this exception reach their callers.
            if (ex.Errors.Count > 0)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Deletes a workflow instance.
        /// </summary>
        /// <param name="instanceId">Instance identifier.</param>
        [UnitOfWork]
        public async Task DeleteWorkflowInstanceAsync(string instanceId)
        {
            // Only this check guards the raw SQL. An id that matches no rows deletes nothing and
            // raises no error.
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                throw new ArgumentException("Argument instanceId is null or empty!");
            }
            // Discussions and jobs are deleted before the instance row, children first. EF Core
            // turns the {0} and {1} placeholders into command parameters. The raw statements go
            // around the change tracker, so entities already loaded on this context are not
            // updated.
            var dbc = _dbContextProvider.GetDbContext();

            // Eliminar discusiones.
            await dbc.Database.ExecuteSqlRawAsync(
                @"delete from [Workflows].[Discussion] 
                   where [TenantId] = {0} 
                     and [InstanceId] = {1}", _session.GetTenantId(), instanceId);
            // Eliminar jobs.
            await dbc.Database.ExecuteSqlRawAsync(
                @"delete from [Workflows].[Job] 
                   where [TenantId] = {0} 
                     and [InstanceId] = {1}", _session.GetTenantId(), instanceId);
            // Eliminar instancia.
            await dbc.Database.ExecuteSqlRawAsync(
                @"delete from [Workflows].[WorkflowInstance] 
                   where [TenantId] = {0} 
                     and [Id] = {1}", _session.GetTenantId(), instanceId);
        }


        /// <summary>
        /// Force closure of a workflow instance. All jobs pending or new will be closed.
        /// </summary>
        /// <returns>The closure.</returns>
        /// <param name="forceClosureInfo">Force closure info.</param>
        [UnitOfWork]
        public async Task ForceClosureAsync(ForceClosure forceClosureInfo)
        {
            // The reason given here is written both on each closed job and on the instance.
            if (forceClosureInfo == null) { throw new ArgumentNullException(nameof(forceClosureInfo)); }
            int tenantId = _session.GetTenantId();
            var dbc = _dbContextProvider.GetDbContext();
            // The instance is looked up within the session tenant. The jobs are then selected by
            // instance id alone.
            var instance = await dbc.WorkflowInstances
                            .FirstOrDefaultAsync(x => x.Id == forceClosureInfo.InstanceId && x.TenantId == tenantId);
            if (instance == null)
            {
                throw new ValidationException(L("Workflows.WorkflowInstance.NotFound"));
            }
            var currentDate = Clock.Now.Truncate();
            // A job counts as open when TreatedOnUtc is empty, whatever its State. That includes
            // the Pending job made by PosponeAsync, while the job it replaced already has
            // TreatedOnUtc set.
            var jobsToClose = await dbc.Jobs
                .Where(x => x.InstanceId == instance.Id && x.TreatedOnUtc.HasValue == false)
                .ToListAsync();
            // Each open job is closed with the forced reason as its comment and the current user
            // as the one who treated it.
            foreach (var job in jobsToClose)
            {
                job.State = JobState.Closed;
                job.Comment = forceClosureInfo.ForcedClosureReason;
                job.TreatedOnUtc = currentDate;
                job.TreatedByUserId = _session.UserId;
                dbc.Jobs.Update(job);
            }
            // The instance is closed even when it had no open jobs left.
            instance.ClosedOnUtc = currentDate;
            instance.ClosedByUserId = _session.UserId;
            // ForwardAsync's normal closing leaves this flag unset, so it marks the closures that
            // were forced.
            instance.ForcedClosure = true;
            instance.ForcedClosureReason = forceClosureInfo.ForcedClosureReason;
            dbc.WorkflowInstances.Update(instance);
        }


        /// <summary>
        /// Forwards a job (work packet).
        /// </summary>
        /// <param name="forwardInfo">Forward info.</param>
        [UnitOfWork]
        public async Task ForwardAsync(ForwardWorkflow forwardInfo)
        {
            // Builds its jobs from the instance snapshot, the same way BackAsync does. The job
            // being forwarded is closed at the end in both branches.
            if (forwardInfo == null) { throw new ArgumentNullException(nameof(forwardInfo)); }
            int tenantId = _session.GetTenantId();
            var currentDate = Clock.Now.Truncate(); // Fix microsoft sql server datetime precision!
            var dbc = _dbContextProvider.GetDbContext();

            // Tracked query, so the closing changes to fromJob at the end are saved with the unit
            // of work.
            var fromJob = await dbc.Jobs
                .FirstOrDefaultAsync(x => x.Id == forwardInfo.JobId && x.TenantId == tenantId);
            if (fromJob == null) { throw new ValidationException(L("Workflows.FromJob.NotFound")); }

            var instance = await dbc.WorkflowInstances
                .FirstOrDefaultAsync(x => x.Id == fromJob.InstanceId);
            if (instance == null) { throw new ValidationException(L("Workflows.WorkflowInstance.NotFound")); }

            // Steps, choices and targets come from the JSON snapshot taken at start, not from the
            // definition tables.
            var def = instance.SerializedDefinition.DeserializeFromJson<WorkflowDefinitionInfo>();
            // FirstOrDefault here turns a missing step into a ValidationException, unlike the
            // First calls used on targets further down.
            var fromStep = def.Steps.FirstOrDefault(x => x.Id == fromJob.StepId);
            if (fromStep == null) { throw new ValidationException(L("Workflows.FromStep.NotFound")); }

            // With a choice the job moves on to that choice's target steps. Without one the branch
            // below treats the forward as the end of this path.
            if (forwardInfo.ChoiceId.IsPresent())
            {
                // The choice must belong to the current step. A choice id taken from another step
                // is not found.
                var choice = fromStep.Choices.FirstOrDefault(x => x.Id == forwardInfo.ChoiceId);
                if (choice == null) { throw new ValidationException(L("Workflows.Choice.NotFound")); }

                // All targets are checked before the loop adds any job, so a failure adds no job.
                await EnsureChoiceValidityForForwardingAsync(dbc, def, choice);

                // Adds one job per target step, so a choice with two targets splits the flow into
                // two parallel jobs.
                foreach (var target in choice.Targets)
                {
                    var step = def.Steps.First(x => x.Id == target.TargetStepId);
                    // Skips a target that already has an unclosed job made from this same fromJob.
                    // For example, a choice that lists the same step twice yields one new job, not
                    // two.
                    var existingJobCount = await dbc.Jobs
                        .CountAsync(x => x.InstanceId == instance.Id
                                         && x.PrevJobId == fromJob.Id
                                         && x.StepId == step.Id
                                         && x.State != JobState.Closed);
                    if (existingJobCount <= 0)
                    {
                        // A preset user is used only when the target step is ManualByUser. It is
                        // matched on the target's own Id, not the step id, and with no match the
                        // job is left for OU or manager assignment.
                        TargetUserAssignment targetUserAssignment = null;
                        if (step.AssignOption == JobAssignOption.ManualByUser && forwardInfo.UserAssignment != null)
                        {
                            targetUserAssignment = forwardInfo.UserAssignment.FirstOrDefault(x => x.TargetId == target.Id);
                        }
                        // AssignedToManager is true only for ManagerAssign steps. The tenant is
                        // copied from fromJob, and the expiration counts from local midnight
                        // today, as in BackAsync.
                        dbc.Jobs.Add(new Job
                        {
                            Id = Guid.NewGuid().ToString(),
                            InstanceId = instance.Id,
                            PrevJobId = fromJob.Id,
                            AssignedToManager = step.AssignOption == JobAssignOption.ManagerAssign,
                            AssignedOUId = step.OUTratamientoId,
                            AssigneeUserId = _session.UserId,
                            AssignedUserId = targetUserAssignment?.UserId,
                            State = JobState.New,
                            Priority = step.JobPriority,
                            CreatedOnUtc = currentDate,
                            CreatedByUserId = _session.UserId,
                            ExpirationDate = step.DaysToExpiration.HasValue ? DateTime.Today.AddDays((double)step.DaysToExpiration.Value) : (DateTime?)null,
                            StepId = step.Id,
                            TenantId = fromJob.TenantId
                        });
                    }
                }
            }
            else
            {
                // Cierre. Si no existen jobs abiertos de esta instancia, se cierra dicha instancia.
                var openJobsOfInstaceCount = await dbc.Jobs
                    .CountAsync(x => x.InstanceId == instance.Id
                                     && x.State != JobState.Closed
                                     && x.Id != fromJob.Id);
                // fromJob is left out of the count because its closing is only staged further
                // down. For example, a fromJob plus one Pending postponed job gives a count of 1,
                // so the instance stays open.
                if (openJobsOfInstaceCount == 0)
                {
                    // The instance closes only when this job was the last one open, so in a
                    // parallel split the last branch to end closes it.
                    instance.ClosedOnUtc = currentDate;
                    instance.ClosedByUserId = _session.UserId;
                    dbc.WorkflowInstances.Update(instance);
                }
            }
            // Actualizar job actual a cerrado.
            fromJob.State = JobState.Closed;
            // Runs in both branches, so the forwarded job is always closed here.
            fromJob.TreatedOnUtc = currentDate;
            fromJob.TreatedByUserId = _session.UserId;
            fromJob.Comment = forwardInfo.Comment;
            // Este debiera estar tomado por el mismo usuario, pero por precaución restablecemos la toma en caso contrario.
            fromJob.TakenAtUtc = null;
            fromJob.TakenByUserId = null;
            dbc.Jobs.Update(fromJob);
        }


        /// <summary>
        /// Builds the full definition tree with one query per level item: one for OUs, one for
        /// steps, one per step for its choices, and one per choice for its targets. For example, 3
        /// steps with 2 choices each cost 1 + 1 + 3 + 6 = 11 queries. Every list is ordered by
        /// CreationTime.
        /// </summary>
        private WorkflowDefinitionInfo GetDefinitionInfo(ComplianceDbContext dbc, WorkflowDefinition wflow)
        {
            // Maps the header fields. The object mapper configuration decides which fields are
            // copied.
            var itemInfo = _objectMapper.Map<WorkflowDefinitionInfo>(wflow);
            // Organizaciones.
            itemInfo.OrganizationUnits = _objectMapper.Map<ICollection<WorkflowDefinitionOUInfo>>(
                    dbc.WorkflowDefinitionsOUs
                       .AsNoTracking()
                       .Where(x => x.WorkflowId == wflow.Id)
                       .Include(x => x.OrganizationUnit)
                       .OrderBy(x => x.CreationTime)
                       .ToList()
                );

            // Steps.
            itemInfo.Steps = _objectMapper.Map<ICollection<StepInfo>>(
                    dbc.Steps
                        .AsNoTracking()
                        .Where(x => x.WorkflowId == wflow.Id)
                        .OrderBy(x => x.CreationTime)
                        .ToList()
                );
            // A step's OUTratamiento object is taken from the OU list already loaded. It stays
            // null when the step's OU id is not one of the workflow's OUs.
            foreach (var step in itemInfo.Steps)
            {
                // OU de tratamiento para step.
                step.OUTratamiento = itemInfo.OrganizationUnits.FirstOrDefault(x => x.OrganizationUnitId == step.OUTratamientoId);
                // Choices del step.
                step.Choices = _objectMapper.Map<ICollection<ChoiceInfo>>(
                    dbc.Choices
                        .AsNoTracking()
                        .Where(x => x.StepId == step.Id)
                        .OrderBy(x => x.CreationTime)
                        .ToList()
                    );
                // Targets are attached to each choice here, so the tree holds everything
                // ForwardAsync later reads from the snapshot.
                foreach (var choice in step.Choices)
                {
                    // Targets del choice.
                    choice.Targets = _objectMapper.Map<ICollection<ChoiceTargetInfo>>(
                            dbc.ChoiceTargets
                                .AsNoTracking()
                                .Where(x => x.ChoiceId == choice.Id)
                                .OrderBy(x => x.CreationTime)
                                .ToList()
                        );
                }
            }
            // All queries use AsNoTracking, so the tree is detached and callers may change it
            // without affecting the context.
            return itemInfo;
        }


        /// <summary>
        /// Returns null rather than throwing when no definition has the id, and lets each caller
        /// decide what a missing definition means.
        /// </summary>
        private WorkflowDefinitionInfo GetDefinitionById(ComplianceDbContext dbc, string id)
        {
            var wflow = dbc.WorkflowDefinitions.AsNoTracking().FirstOrDefault(x => x.Id == id);
            if (wflow != null)
            {
                return GetDefinitionInfo(dbc, wflow);
            }
            return null;
        }


        /// <summary>
        /// Gets the info for a given workflow definition (includes all steps).
        /// </summary>
        /// <returns>The definition info.</returns>
        /// <param name="id">Workflow definition identifier.</param>
        [UnitOfWork]
        public Task<WorkflowDefinitionInfo> GetDefinitionByIdAsync(string id)
        {
            // A blank id is a programming error, while an unknown id simply returns null.
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("Argument id is null or empty!");
            }
            // The work is synchronous and wrapped in Task.FromResult, so all queries run before
            // the task is returned.
            var dbc = _dbContextProvider.GetDbContext();
            var itemInfo = GetDefinitionById(dbc, id);
            return Task.FromResult(itemInfo);
        }


        /// <summary>
        /// Gets the workflow definition associated with instance.
        /// </summary>
        /// <returns>The definition for instance.</returns>
        /// <param name="instanceId">Instance identifier.</param>
        [UnitOfWork]
        public async Task<WorkflowDefinitionInfo> GetDefinitionForInstanceAsync(string instanceId)
        {
            // Returns the definition as it was when the instance started, not the current one.
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                throw new ArgumentException("Argument instanceId is null or empty!");
            }
            // Filters by the session tenant, so an instance of another tenant is reported as not
            // found.
            int tenantId = _session.GetTenantId();
            var instance = await _dbContextProvider
                            .GetDbContext()
                            .WorkflowInstances
                            .AsNoTracking()
                            .FirstOrDefaultAsync(x => x.Id == instanceId && x.TenantId == tenantId);
            if (instance == null)
            {
                // Throws UserFriendlyException, while the other not-found paths in this class
                // throw ValidationException.
                throw new UserFriendlyException(L("Workflows.WorkflowInstance.NotFound"));
            }
            // The result is a fresh copy built from JSON, so changing it does not affect the
            // stored snapshot.
            return instance.SerializedDefinition.DeserializeFromJson<WorkflowDefinitionInfo>();
        }


        /// <summary>
        /// Determines whether workflow definition is valid for start.
        /// </summary>
        /// <returns><c>true</c> if definition is valid for start; otherwise <c>false</c>.</returns>
        /// <param name="id">Workflow definition identifier.</param>
        [UnitOfWork]
        public Task<bool> IsValidForStartAsync(string id)
        {
            // Reports an invalid definition as false, but a blank id still throws.
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("Argument id is null or empty!");
            }
            var dbc = _dbContextProvider.GetDbContext();
            // An unknown id gives false here rather than an exception.
            var def = GetDefinitionById(dbc, id);
            if (def == null)
            {
                return Task.FromResult(false);
            }
            // Only ValidationException becomes false. Any other exception from the OU queries
            // reaches the caller.
            try
            {
                EnsureDefinitionIsValidForStart(dbc, def);
                return Task.FromResult(true);
            }
            catch (ValidationException)
            {
                return Task.FromResult(false);
            }
        }


        /// <summary>
        /// Postpone a job (work packet).
        /// </summary>
        /// <param name="input">Posponed job info.</param>
        [UnitOfWork]
        public async Task PosponeAsync(PosponeJob input)
        {
            // Replaces the job with a Pending copy that expires on the postpone date; the original
            // is closed.
            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }
            // The session tenant scopes the job lookup and is stored on the new Pending job.
            int tenantId = _session.GetTenantId();
            var currentDate = Clock.Now.Truncate(); // Fix microsoft sql server datetime precision!
            var dbc = _dbContextProvider.GetDbContext();

            // Tracked query, so the closing changes to fromJob are saved with the unit of work.
            var fromJob = await dbc.Jobs
                .FirstOrDefaultAsync(x => x.Id == input.JobId && x.TenantId == tenantId);
            if (fromJob == null)
            {
                throw new ValidationException(L("Workflows.FromJob.NotFound"));
            }
            // Agregar nuevo job pendiente.
            dbc.Jobs.Add(new Job
            {
                Id = Guid.NewGuid().ToString(),
                InstanceId = fromJob.InstanceId,
                PrevJobId = fromJob.Id,
                AssignedOUId = fromJob.AssignedOUId,
                AssignedToManager = fromJob.AssignedToManager,
                AssigneeUserId = fromJob.AssigneeUserId,
                AssignedUserId = fromJob.AssignedUserId,
                State = JobState.Pending,
                Priority = fromJob.Priority,
                CreatedOnUtc = currentDate,
                CreatedByUserId = _session.UserId,
                ExpirationDate = input.PosponeTo,
                StepId = fromJob.StepId,
                TenantId = tenantId
            });
            // Actualizar job actual a pospuesto.
            fromJob.PosponedTo = input.PosponeTo;
            // The postpone date and comment stay on the closed job, and the same date becomes the
            // new job's ExpirationDate.
            fromJob.Comment = input.Comment;
            // Este debiera estar tomado por el mismo usuario, pero por precaución restablecemos la toma en caso contrario.
            fromJob.TakenAtUtc = null;
            fromJob.TakenByUserId = null;
            // As back and forward do, so ForceClosureAsync leaves this closed job as it is.
            fromJob.TreatedOnUtc = currentDate;
            fromJob.TreatedByUserId = _session.UserId;
            fromJob.State = JobState.Closed;
            // The new Pending job keeps the same step, OU and users, so ForwardAsync and BackAsync
            // can later act on it as on the original.
            dbc.Jobs.Update(fromJob);
        }


        /// <summary>
        /// Queries the approved definitions.
        /// </summary>
        /// <returns>The approved definitions.</returns>
        /// <param name="filter">Filter.</param>
        [UnitOfWork]
        public async Task<IEnumerable<WorkflowDefinitionInfo>> QueryApprovedDefinitionsAsync(string filter = null)
        {
            // Same as QueryDefinitionsAsync, with an added Approved state filter.
            int tenantId = _session.GetTenantId();
            var dbc = _dbContextProvider.GetDbContext();
            // Only header rows are read here; each one is expanded into a full tree further down.
            var query = dbc.WorkflowDefinitions
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && x.State == DefinitionState.Approved);
            // With no filter, every approved definition of the tenant is returned.
            if (filter.IsPresent())
            {
                // The name filter is a substring match done by the database.
                query = query.Where(x => x.Name.Contains(filter));
            }
            var list = await query.ToListAsync();
            // Each definition costs a full GetDefinitionInfo tree of queries, so the total grows
            // with the number of definitions times their steps and choices.
            var res = new WorkflowDefinitionInfo[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                res[i] = GetDefinitionInfo(dbc, list[i]);
            }
            // Returns an empty array, not null, when nothing matches.
            return res;
        }


        /// <summary>
        /// Queries the definitions (all states).
        /// </summary>
        /// <returns>The definitions.</returns>
        /// <param name="filter">Filter.</param>
        [UnitOfWork]
        public async Task<IEnumerable<WorkflowDefinitionInfo>> QueryDefinitionsAsync(string filter = null)
        {
            // Same as QueryApprovedDefinitionsAsync, but with no state filter, so drafts and other
            // states are included.
            int tenantId = _session.GetTenantId();
            var dbc = _dbContextProvider.GetDbContext();
            // Only the tenant limits the header query here.
            var query = dbc.WorkflowDefinitions
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId);
            if (filter.IsPresent())
            {
                query = query.Where(x => x.Name.Contains(filter));
            }
            var list = await query.ToListAsync();
            var res = new WorkflowDefinitionInfo[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                res[i] = GetDefinitionInfo(dbc, list[i]);
            }
            // Returns an empty array when nothing matches.
            return res;
        }


        /// <summary>
        /// Starts a workflow instance and creates the corresponding first job.
        /// </summary>
        /// <returns>Instance identifier.</returns>
        /// <param name="cntx">database context.</param>
        /// <param name="startInfo">Start info.</param>
        public string StartWorkflow(ComplianceDbContext cntx, StartWorkflow startInfo)
        {
            // Unlike StartAsync, this writes the instance and its first job at once through raw
            // insert commands on the given context. It does not go through the change tracker, so
            // the rows exist whether or not that context is ever saved.
            if (cntx == null)
            {
                throw new ArgumentNullException(nameof(cntx));
            }
            if (startInfo == null)
            {
                throw new ArgumentNullException(nameof(startInfo));
            }
            // userOU stays null unless a treatment OU and a user were both given and the
            // membership was found; the job insert depends on that.
            string instanceId = null;
            DateTime currentDate;
            UserOrganizationUnit userOU = null;

            // Throws for an unknown definition, then validates it. Any validation failure throws
            // before anything is written.
            var def = GetDefinitionById(cntx, startInfo.WorkflowId);
            if (def == null)
            {
                throw new ValidationException(L("Workflows.WorkflowDefinition.NotFound"));
            }
            // When this returns, the initial step exists, so the step found on the next line is
            // never null.
            EnsureDefinitionIsValidForStart(cntx, def);

            // From this point the step is taken from the in-memory tree, which may still be
            // changed before it is serialized.
            var step = def.Steps.FirstOrDefault(x => x.Id == def.InitialStepId);
            // OUTreatmentId is nullable: the lifted comparison is false for null, so null, zero or
            // negative values skip the override.
            if (startInfo.OUTreatmentId > 0)
            {
                // El OU de tratamiento es solo obligatorio cuando la definición del workflow indica que el step inicial debe ser asignado por este OU.
                // Cada step tiene su propio OU de tratamiento, pero el step inicial es el único que el "usuario" puede fijar.
                var ou = def.OrganizationUnits.FirstOrDefault(x => x.OrganizationUnitId == startInfo.OUTreatmentId);
                // The chosen OU must be one of the workflow's OUs; any other id throws.
                if (ou == null)
                {
                    throw new ValidationException(L("Workflows.Val.Starting.StartInfoOUTratamientoNotFound"));
                }
                // The override changes the in-memory definition, which is serialized into the
                // snapshot below. Later steps of this instance then see the chosen OU for the
                // initial step.
                step.OUTratamiento = ou;
                step.OUTratamientoId = ou.OrganizationUnitId;
                // OU de tratamiento es válido: ahora validamos usuario asignado a este OU.
                // En caso de no ser obligado, es permitido ingresarlo como referencia, ya que para recibir esta asignación debe pertenecer a este OU en cualquier caso.
                if (startInfo.AssignedUserId > 0)
                {
                    // The user must have a non-deleted membership in the chosen OU. The row found
                    // is kept to fill the job's AssignedUserId.
                    userOU = cntx.UserOrganizationUnits
                        .AsNoTracking()
                        .FirstOrDefault(x => x.UserId == startInfo.AssignedUserId && x.OrganizationUnitId == ou.OrganizationUnitId && !x.IsDeleted);
                    if (userOU == null)
                    {
                        throw new ValidationException(L("Workflows.Val.Starting.StartInfoAssignedUserNotFound"));
                    }
                }
            }

            // The same timestamp is used for the instance and its first job.
            currentDate = Clock.Now.Truncate(); // Truncate miliseconds (microsoft sql server datetime precision).
            // The instance id is created here and returned, so the caller can find the rows once
            // they are written.
            instanceId = Guid.NewGuid().ToString();

            // Columns are listed one by one. Optional values add a column only when present, so
            // missing ones are simply not written.
            var cmd = new InsertStatement(new DatabaseObject("Workflows", "WorkflowInstance", null));
            cmd.Columns.Add(new SetColumn("Id", DataType.String, instanceId));
            cmd.Columns.Add(new SetColumn("TenantId", DataType.Int, _session.GetTenantId()));
            // The serialized definition carries the OU override made above, if there was one.
            cmd.Columns.Add(new SetColumn("SerializedDefinition", DataType.Json, def.SerializeToJson()));
            // EventId is written only when present, while EventName, EventType and EventSource are
            // always written, even when null.
            if(startInfo.EventId.IsPresent())
            {
                cmd.Columns.Add(new SetColumn("EventId", DataType.LargeString, startInfo.EventId));
            }
            cmd.Columns.Add(new SetColumn("EventName", DataType.String, startInfo.EventName));
            cmd.Columns.Add(new SetColumn("EventType", DataType.LargeString, startInfo.EventType));
            cmd.Columns.Add(new SetColumn("EventSource", DataType.LargeString, startInfo.EventSource));
            if (startInfo.EventExpirationDate.HasValue)
            {
                cmd.Columns.Add(new SetColumn("EventExpirationDate", DataType.DateTime, startInfo.EventExpirationDate.Value));
            }

            // -- Own fields --
            if (startInfo.OUTreatmentId > 0)
            {
                // Value is reached only after the lifted comparison above proved it has a value
                // greater than zero.
                cmd.Columns.Add(new SetColumn("OUTreatmentId", DataType.Long, startInfo.OUTreatmentId.Value));
            }
            if (startInfo.AssignedUserId > 0)
            {
                cmd.Columns.Add(new SetColumn("AssignedUserId", DataType.Long, startInfo.AssignedUserId.Value));
            }
            if (startInfo.PersonId > 0)
            {
                cmd.Columns.Add(new SetColumn("PersonId", DataType.Long, startInfo.PersonId.Value));
            }
            cmd.Columns.Add(new SetColumn("TreatmentEndpoint", DataType.LargeString, startInfo.TreatmentEndpoint));
            cmd.Columns.Add(new SetColumn("ViewEndpoint", DataType.LargeString, startInfo.ViewEndpoint));
            // -- End of own fields --

            cmd.Columns.Add(new SetColumn("CreatedOnUtc", DataType.DateTime, currentDate));
            // The creating user comes from the session, not from startInfo.
            cmd.Columns.Add(new SetColumn("CreatedByUserId", DataType.Long, _session.GetUserId()));
            // The command is built against this context, logged, run immediately and then
            // disposed.
            using (var command = _insertCmdBuilder.BuildCommand(cntx, cmd))
            {
                _logger.WriteCommand(command, "Creating workflow {" + instanceId + "}...");
                cntx.Database.ExecuteCommand(command);
            }
            // -- Create Instance -- 

            // -- Create Job --
            cmd = new InsertStatement(new DatabaseObject("Workflows", "Job", null));
            // The first job has no PrevJobId column, which marks it as the start of the chain;
            // BackAsync cannot go back from it.
            cmd.Columns.Add(new SetColumn("Id", DataType.String, Guid.NewGuid().ToString()));
            cmd.Columns.Add(new SetColumn("InstanceId", DataType.String, instanceId));
            // This is the step's OU, which may be the overridden one from startInfo.
            cmd.Columns.Add(new SetColumn("AssignedOUId", DataType.Long, step.OUTratamientoId));
            cmd.Columns.Add(new SetColumn("AssignedToManager", DataType.Bool, step.AssignOption == JobAssignOption.ManagerAssign ? true : false));
            // An assigned user is written only when a treatment OU and a user were both given and
            // the membership was found.
            if (userOU != null)
            {
                cmd.Columns.Add(new SetColumn("AssignedUserId", DataType.Long, userOU.UserId));
            }
            // The state is stored as the enum name text, for example "New", not as its number.
            cmd.Columns.Add(new SetColumn("State", DataType.String, Enum.GetName(JobState.New)));
            cmd.Columns.Add(new SetColumn("Priority", DataType.Int, (int)step.JobPriority));
            if(step.DaysToExpiration != null)
            {
                // The expiration counts from the full current timestamp, not from midnight. For
                // example, a job created at 14:30 with 2 days expires at 14:30 two days later.
                cmd.Columns.Add(new SetColumn("ExpirationDate", DataType.DateTime, currentDate.AddDays(step.DaysToExpiration.Value)));
            }
            cmd.Columns.Add(new SetColumn("StepId", DataType.String, step.Id));
            // The tenant comes from the session and matches the instance row written above.
            cmd.Columns.Add(new SetColumn("TenantId", DataType.Int, _session.GetTenantId()));
            cmd.Columns.Add(new SetColumn("CreatedOnUtc", DataType.DateTime, currentDate));
            cmd.Columns.Add(new SetColumn("CreatedByUserId", DataType.Long, _session.GetUserId()));
            // The job insert runs after the instance insert, so the instance row is already there
            // when the job refers to it.
            using (var command = _insertCmdBuilder.BuildCommand(cntx, cmd))
            {
                _logger.WriteCommand(command, "Creating first job for workflow {" + instanceId + "}...");
                cntx.Database.ExecuteCommand(command);
            }

            // -- Create Job --

            return instanceId;
        }


        /// <summary>
        /// Starts a workflow instance and creates the corresponding first job.
        /// </summary>
        /// <returns>Instance identifier.</returns>
        /// <param name="startInfo">Start info.</param>
        [UnitOfWork]
        public async Task<string> StartAsync(StartWorkflow startInfo)
        {
            // Same steps as StartWorkflow, but both rows are only added to the change tracker and
            // are saved when the unit of work completes.
            if (startInfo == null)
            {
                throw new ArgumentNullException(nameof(startInfo));
            }
            // The id is created only after every check has passed.
            string instanceId = null;
            // This value is replaced below before it is used.
            var currentDate = Clock.Now.Truncate();
            var dbc = _dbContextProvider.GetDbContext();
            // GetDefinitionById returns null for an unknown id, and here that becomes a
            // ValidationException.
            var def = GetDefinitionById(dbc, startInfo.WorkflowId);
            if (def == null)
            {
                throw new ValidationException(L("Workflows.WorkflowDefinition.NotFound"));
            }
            // Any validation failure throws before anything is added to the context.
            EnsureDefinitionIsValidForStart(dbc, def);

            // Validation has already made sure this step exists.
            var step = def.Steps.FirstOrDefault(x => x.Id == def.InitialStepId);
            // The lifted comparison skips null, zero or negative OU ids.
            if (startInfo.OUTreatmentId > 0)
            {
                // El OU de tratamiento es solo obligatorio cuando la definición del workflow indica que el step inicial debe ser asignado por este OU.
                // Cada step tiene su propio OU de tratamiento, pero el step inicial es el único que el "usuario" puede fijar.
                var ou = def.OrganizationUnits.FirstOrDefault(x => x.OrganizationUnitId == startInfo.OUTreatmentId);
                if (ou == null)
                {
                    throw new ValidationException(L("Workflows.Val.Starting.StartInfoOUTratamientoNotFound"));
                }
                // The override goes into the snapshot that is serialized below, as in
                // StartWorkflow.
                step.OUTratamiento = ou;
                step.OUTratamientoId = ou.OrganizationUnitId;
                // OU de tratamiento es válido: ahora validamos usuario asignado a este OU.
                // En caso de no ser obligado, es permitido ingresarlo como referencia, ya que para recibir esta asignación debe pertenecer a este OU en cualquier caso.
                if (startInfo.AssignedUserId > 0)
                {
                    // Here the membership is only checked; the row found is not kept.
                    var userOU = dbc.UserOrganizationUnits
                        .AsNoTracking()
                        .FirstOrDefault(x => x.UserId == startInfo.AssignedUserId && x.OrganizationUnitId == ou.OrganizationUnitId && !x.IsDeleted);
                    if (userOU == null)
                    {
                        throw new ValidationException(L("Workflows.Val.Starting.StartInfoAssignedUserNotFound"));
                    }
                }
            }

            // The timestamp is taken again after the checks, so creation and expiration times
            // reflect the moment of insert.
            currentDate = Clock.Now.Truncate();
            // A plain Guid string, the same form used for job ids.
            instanceId = Guid.NewGuid().ToString();
            // Adding only stages the instance; nothing reaches the database until the unit of work
            // saves.
            await dbc.WorkflowInstances.AddAsync(new WorkflowInstance
            {
                Id = instanceId, // Guid identifier: not folio.
                TenantId = _session.GetTenantId(),
                SerializedDefinition = def.SerializeToJson(),
                EventId = startInfo.EventId,
                EventName = startInfo.EventName,
                EventType = startInfo.EventType,
                EventSource = startInfo.EventSource,
                EventExpirationDate = startInfo.EventExpirationDate,
                OUTreatmentId = startInfo.OUTreatmentId,
                AssignedUserId = startInfo.AssignedUserId,
                PersonId = startInfo.PersonId,
                TreatmentEndpoint = startInfo.TreatmentEndpoint,
                ViewEndpoint = startInfo.ViewEndpoint,
                CreatedOnUtc = currentDate,
                CreatedByUserId = _session.UserId
            });
            // The first job of the chain, with no PrevJobId. AssignedUserId is copied from
            // startInfo as given.
            var job = new Job
            {
                Id = Guid.NewGuid().ToString(),
                InstanceId = instanceId,
                AssignedOUId = step.OUTratamientoId,
                AssignedToManager = step.AssignOption == JobAssignOption.ManagerAssign,
                AssignedUserId = startInfo.AssignedUserId,
                State = JobState.New,
                Priority = step.JobPriority,
                ExpirationDate = step.DaysToExpiration.HasValue ? currentDate.AddDays((double)step.DaysToExpiration.Value) : (DateTime?)null,
                StepId = step.Id,
                TenantId = _session.GetTenantId(),
                CreatedOnUtc = currentDate,
                CreatedByUserId = _session.UserId
            };

            // The job is staged in the same unit of work as the instance, so both are saved
            // together or not at all.
            await dbc.Jobs.AddAsync(job);
            // The id is returned before the rows are saved.
            return instanceId;
        }


        /// <summary>
        /// Tries to assign the first job of a given workflow to a given user. 
        /// This has sense when job profile is not managed (no OU assignment delegation by a manager, automatic assignment by OU. 
        /// Typycally the case when user does not belong to the OU associated with profile for first step (user should).
        /// </summary>
        /// <returns><c>true</c>, if assign was succesful, <c>false</c> otherwise.</returns>
        /// <param name="userId">User identifier.</param>
        /// <param name="instanceId">Instance identifier.</param>
        [UnitOfWork]
        public bool TryAssignFirstJobToUser(int tenantId, long userId, string instanceId)
        {
            // Tenant and user come from the arguments, not the session, so this can run for a
            // tenant other than the session's.
            ThrowHelper.EnsureTenantId(tenantId);
            ThrowHelper.EnsureUserId(userId);
            // Only a blank id throws; every other case that does not fit returns false.
            if(string.IsNullOrWhiteSpace(instanceId))
            {
                throw new ArgumentException("Argument instanceId canno be null or empty.", nameof(instanceId));
            }

            var dbc = _dbContextProvider.GetDbContext();
            // Read without tracking, because only the job is changed.
            var instance = dbc.WorkflowInstances
                              .AsNoTracking()
                              .FirstOrDefault(x => x.Id == instanceId && x.TenantId == tenantId);
            
            if(instance == null) 
            {
                return false;
            }
            // The initial step comes from the instance snapshot, so a later edit to the stored
            // definition does not affect it.
            WorkflowDefinitionInfo def = instance.SerializedDefinition.DeserializeFromJson<WorkflowDefinitionInfo>();
            if(def == null)
            {
                return false;
            }
            var jobStep = def.Steps.FirstOrDefault(x => x.Id == def.InitialStepId);
            // Loads every job of the instance. A first job that is still alone is the only case
            // that qualifies below.
            var jobs = dbc.Jobs.Where(x => x.InstanceId == instance.Id)
                               .ToList();
            if (jobs.Count == 0)
            {
                return false;
            }
            // Assigns only when the instance has not moved yet: exactly one job, on the initial
            // step, not yet treated. For example, once ForwardAsync has run there are two jobs and
            // the result is false.
            var job = jobs[0];
            if (jobs.Count > 1
                || job.StepId != jobStep.Id  
                || job.TreatedOnUtc.HasValue) // Treated job
            {
                return false;               
            }
            // The user must belong to the given tenant and not be deleted.
            var user = dbc.Users
                          .AsNoTracking()
                          .FirstOrDefault(x => x.TenantId == tenantId && x.Id == userId && !x.IsDeleted);
            if(user == null)
            {
                return false;
            }
            // The user's OU must be unambiguous. With no membership or with several, there is no
            // single OU to choose, so the method returns false.
            List<UserOrganizationUnit> userOUs = dbc.UserOrganizationUnits
                         .AsNoTracking()
                         .Where(x => x.TenantId == tenantId && x.UserId == user.Id && !x.IsDeleted)
                         .ToList();
            if(userOUs.Count == 0 || userOUs.Count > 1)
            {
                return false;
            }
            // The user's only OU must also be one of the workflow's OUs; otherwise the job is left
            // as it was.
            var wfOu = def.OrganizationUnits.FirstOrDefault(x => x.OrganizationUnitId == userOUs[0].OrganizationUnitId);
            if(wfOu == null)
            {
                return false;
            }
            // Both the OU and the user of the tracked job are replaced. The change is saved with
            // the unit of work.
            job.AssignedOUId = wfOu.OrganizationUnitId;
            job.AssignedUserId = user.Id;
            dbc.Jobs.Update(job);
            return true;
        }
    }
}
