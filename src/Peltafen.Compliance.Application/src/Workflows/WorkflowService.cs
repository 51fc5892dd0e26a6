/*
 * Runs workflow instances for a tenant: starting one from a definition, forwarding, sending back,
 * postponing and force-closing its jobs, and reading definitions. A definition is built from
 * definition, unit-link, step, choice and target rows into a WorkflowDefinitionInfo graph, and
 * each instance stores a JSON snapshot of that graph, which Back and Forward read instead of the
 * live definition. Jobs form a chain through PrevJobId: each move completes the current job and
 * adds successor jobs that point back to it. The EF-based methods only add or modify entities on
 * the ambient unit of work's DbContext and never call SaveChanges, so their writes land when that
 * unit of work saves; the SqlServerApi overload of StartWorkflow instead executes its inserts
 * directly. Mutating calls take tenant and user from the session, while the read methods take the
 * tenant as an argument.
 */
using Abp.AutoMapper;
using Abp.Dependency;
using Abp.Domain.Services;
using Abp.EntityFrameworkCore;
using Abp.EntityFrameworkCore.Uow;
using Abp.ObjectMapping;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;

namespace Peltafen.Compliance.Workflows
{
    /// <summary>
    /// Registered as a transient dependency, so the definition cache below lives only as long as
    /// the instance the container hands out.
    /// </summary>
    public class WorkflowService : DomainService, ITransientDependency
    {
        private readonly IObjectMapper _objectMapper;
        /// <summary>
        /// Tenant id to every definition of that tenant, filled whole by CacheDefinitions and read
        /// by GetDefinitionById; nothing in this class removes or refreshes an entry, so
        /// definitions changed after the first read for a tenant are not seen by this instance.
        /// </summary>
        private readonly Dictionary<int, List<WorkflowDefinitionInfo>> _definitionCache;

        public WorkflowService(IObjectMapper objectMapper)
        {
            // Sets the source used by every L(...) call here, so keys such as
            // "Workflows.FromJob.NotFound" resolve against it.
            LocalizationSourceName = "Workflows";
            _objectMapper = objectMapper;
            _definitionCache = new();
        }

        /// <summary>
        /// Sends an instance back one step: the given job is completed and flagged Returned, and a
        /// new WaitingCommitment job is added on the step of the job before it, copying that job's
        /// unit, manager flag and priority and assigning it to whoever treated it. For a chain A
        /// then B, going back from B adds C on A's step with PrevJobId = B, so the chain keeps
        /// growing instead of reopening A.
        /// </summary>
        public async Task BackAsync(BackStep backInfo)
        {
            if (backInfo is null)
            {
                throw new ArgumentNullException(nameof(backInfo));
            }

            // Needs an active unit of work; the session on its context supplies the tenant and
            // user used throughout.
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            ThrowHelper.EnsureTenantId(cntx.AbpSession.TenantId);
            var userId = cntx.AbpSession.UserId;
            var tenantId = cntx.AbpSession.TenantId!.Value;
            // One timestamp for every row touched in this call, so the completion of the old job
            // and the creation of the new one carry the same time.
            var timestamp = Abp.Timing.Clock.Now.Truncate();
            var fromJob = await cntx.Jobs
                .FirstOrDefaultAsync(x => x.Id == backInfo.JobId);
            // The tenant is compared after loading, so a job of another tenant gives the same
            // not-found error as a missing id.
            if (fromJob is null || fromJob.TenantId != tenantId)
            {
                throw new ValidationException(L("Workflows.FromJob.NotFound"));
            }
            // The instance is reached through the tenant-checked job rather than checked against
            // the tenant itself.
            var instance = await cntx.WorkflowInstances
                .FirstOrDefaultAsync(x => x.Id == fromJob.InstanceId);
            if (instance is null)
            {
                throw new ValidationException(L("Workflows.WorkflowInstance.NotFound"));
            }
            // StartWorkflow creates the first job without PrevJobId, so going back from the first
            // job of an instance ends in this not-found error.
            var backToJob = await cntx.Jobs
                .FirstOrDefaultAsync(x => x.Id == fromJob.PrevJobId);
            if (backToJob is null)
            {
                throw new ValidationException(L("Workflows.BackToJob.NotFound"));
            }
            // The unit the work would return to must still exist in this tenant and not be deleted
            // in the live table.
            if (await cntx.OrganizationUnits.CountAsync(x => x.Id == backToJob.AssignedOUId && x.TenantId == tenantId && !x.IsDeleted) == 0)
            {
                throw new ValidationException(L("Workflows.Val.Backing.OUTratamientoInvalid"));
            }
            // Reads the step from the snapshot stored on the instance, not from the current
            // definition; First throws if the snapshot no longer holds the step.
            var def = instance.SerializedDefinition.DeserializeFromJson<WorkflowDefinitionInfo>()!;
            var step = def.Steps.First(x => x.Id == backToJob.StepId);
            // AssignedUserId is the user who treated the earlier job, while AssigneeUserId records
            // the current user; expiration is counted from now, e.g. DaysToExpiration 5 gives
            // timestamp plus five days, and stays null when the step has none.
            var nextJob = cntx.Jobs.Add(new Job
            {
                Id = Guid.NewGuid().ToString(),
                TenantId = tenantId,
                InstanceId = instance.Id,
                PrevJobId = fromJob.Id,
                AssignedToManager = backToJob.AssignedToManager,
                AssignedOUId = backToJob.AssignedOUId,
                AssignedUserId = backToJob.TreatedByUserId,
                AssigneeUserId = userId,
                State = JobState.WaitingCommitment,
                Priority = backToJob.Priority,
                CreatedOnUtc = timestamp,
                CreatedByUserId = userId,
                ExpirationDate = step.DaysToExpiration is null
                    ? null
                    : timestamp.AddDays(step.DaysToExpiration.Value),
                StepId = step.Id,
            });
            // Besides completing the job, the taken-by fields are cleared so it no longer shows as
            // held by anyone.
            fromJob.State = JobState.Completed;
            fromJob.Returned = true;
            fromJob.TreatedOnUtc = timestamp;
            fromJob.TreatedByUserId = userId;
            fromJob.Comment = backInfo.Comment;
            fromJob.TakenAtUtc = null;
            fromJob.TakenByUserId = null;
            cntx.Jobs.Update(fromJob);
        }

        /// <summary>
        /// Loads every definition of a tenant once, inside its own RequiresNew unit of work with
        /// the tenant filter set to the given tenant, so it does not depend on the caller's
        /// transaction or session tenant. It builds the same graph as
        /// LoadWorkflowDefinitionByIdAsync with one query per definition for unit links and steps,
        /// one per step for choices and one per choice for targets: two definitions of three steps
        /// each, every step with two choices, cost 1 + 4 + 6 + 12 = 23 queries.
        /// </summary>
        private void CacheDefinitions(int tenantId)
        {
            WorkflowDefinitionInfo wf;

            // Once a tenant is present the whole load is skipped and later calls are served from
            // memory.
            if (_definitionCache.ContainsKey(tenantId))
            {
                return;
            }
            var sw = Stopwatch.StartNew();
            using (var uow = UnitOfWorkManager.Begin(System.Transactions.TransactionScopeOption.RequiresNew))
            {
                // Switches the tenant filter of the new unit of work to the requested tenant
                // before any query runs.
                UnitOfWorkManager.Current.SetTenantId(tenantId);
                var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();

                try
                {
                    var defs = cntx.WorkflowDefinitions
                        .AsNoTracking()
                        .Where(x => x.TenantId == tenantId).ToList();

                    var result = new List<WorkflowDefinitionInfo>(defs.Count);
                    for (var i = 0; i < defs.Count; i++)
                    {
                        wf = _objectMapper.Map<WorkflowDefinitionInfo>(defs[i]);
                        // The linked unit is included with each link so the mapper has it; links,
                        // steps, choices and targets are all ordered by creation time, which fixes
                        // their order in the graph.
                        wf.OrganizationUnits = _objectMapper.Map<ICollection<WorkflowDefinitionOUInfo>>(cntx.WorkflowDefinitionsOUs
                            .AsNoTracking()
                            .Include(p => p.OrganizationUnit)
                            .Where(x => x.WorkflowId == wf.Id)
                            .OrderBy(x => x.CreationTime)
                            .ToList());
                        wf.Steps = _objectMapper.Map<ICollection<StepInfo>>(cntx.Steps
                            .AsNoTracking()
                            .Where(x => x.WorkflowId == wf.Id)
                            .OrderBy(x => x.CreationTime)
                            .ToList());
                        foreach (var step in wf.Steps)
                        {
                            // Resolves the step's unit only against the definition's own links; a
                            // step whose unit is not linked keeps a null OUTratamiento, which
                            // EnsureDefinitionIsValidForStart reports.
                            step.OUTratamiento = wf.OrganizationUnits.FirstOrDefault(x => x.OrganizationUnitId == step.OUTratamientoId);
                            step.Choices = _objectMapper.Map<ICollection<ChoiceInfo>>(cntx.Choices
                                .AsNoTracking()
                                .Where(x => x.StepId == step.Id)
                                .OrderBy(x => x.CreationTime)
                                .ToList());

                            foreach (var choice in step.Choices)
                            {
                                choice.Targets = _objectMapper.Map<ICollection<ChoiceTargetInfo>>(cntx.ChoiceTargets
                                    .AsNoTracking()
                                    .Where(x => x.ChoiceId == choice.Id)
                                    .OrderBy(x => x.CreationTime)
                                    .ToList());
                            }
                        }
                        result.Add(wf);
                    }
                    // Stored only after every definition is built, so an exception part-way leaves
                    // the tenant uncached and the next call loads again.
                    _definitionCache[tenantId] = result;
                }
                finally
                {
                    // Runs whether or not loading failed, completing the unit of work and logging
                    // the elapsed time at warning level under a [PERF] tag.
                    uow.Complete();
                    sw.Stop();
                    Logger.Warn($"[PERF] Caching workflow definitions took: {sw.ElapsedMilliseconds} ms");
                }
            }
        }

        /// <summary>
        /// Gathers start problems into one ValidationException whose Errors list holds one entry
        /// per problem, and throws only when at least one was found. A definition that is not
        /// approved, or has no initial step id, reports just that one error and skips the rest;
        /// otherwise every check runs, so an approved definition with one step lacking a unit and
        /// one deleted unit link reports two errors.
        /// </summary>
        public void EnsureDefinitionIsValidForStart(WorkflowDefinitionInfo def)
        {
            if (def is null)
            {
                throw new ArgumentNullException(nameof(def));
            }

            // The outer message is formatted with the definition name; the specific problems go
            // into its Errors list.
            var valex = new ValidationException(L("Workflows.Val.Starting", def.Name));
            if (def.State != DefinitionState.Approved)
            {
                valex.Errors.Add(new ValidationException(L("Workflows.Val.Starting.NotApproved")));
            }
            else if (string.IsNullOrWhiteSpace(def.InitialStepId))
            {
                valex.Errors.Add(new ValidationException(L("Workflows.Val.Starting.NoInitialStep")));
            }
            else
            {
                if (!def.Steps.Any(x => x.Id == def.InitialStepId))
                {
                    valex.Errors.Add(new ValidationException(L("Workflows.Val.Starting.InitialStepNotFound")));
                }

                // Each unit link of the definition is checked through its IsDeleted flag as
                // carried in the graph, not the live table.
                foreach (var wf in def.OrganizationUnits)
                {
                    if (wf.IsDeleted)
                    {
                        var errorMsg = L("Workflows.Val.Starting.WorkflowOUTratamientoInvalid", wf.OrganizationUnitName);
                        valex.Errors.Add(new ValidationException(errorMsg));
                    }
                }

                // Every step must have a resolved, non-deleted unit, not only the initial step.
                foreach (var step in def.Steps)
                {
                    if (step.OUTratamiento is null || step.OUTratamiento.IsDeleted)
                    {
                        var errorMsg = L("Workflows.Val.Starting.StepOUTratamientoInvalid", step.Name);
                        valex.Errors.Add(new ValidationException(errorMsg));
                    }
                }
            }

            if (valex.Errors.Count > 0)
            {
                throw valex;
            }
        }

        /// <summary>
        /// Checks that the unit of every target step of a choice exists in the live table for this
        /// tenant and is not deleted, one count query per target, and throws one
        /// ValidationException listing every failing step. First throws if a target names a step
        /// missing from the snapshot.
        /// </summary>
        private async Task EnsureChoiceValidityForForwardingAsync(int tenantId, ComplianceDbContext cntx, WorkflowDefinitionInfo def, ChoiceInfo choice)
        {
            var valex = new ValidationException(L("Workflows.Val.Forwarding"));

            foreach (var target in choice.Targets)
            {
                var step = def.Steps.First(x => x.Id == target.TargetStepId);

                if (await cntx.OrganizationUnits.CountAsync(x => x.Id == step.OUTratamientoId && x.TenantId == tenantId && !x.IsDeleted) == 0)
                {
                    // The step name is formatted into the localized text with string.Format rather
                    // than passed to L.
                    var errorMsg = string.Format(L("Workflows.Val.Forwarding.OUTratamientoInvalid"), step.Name);
                    valex.Errors.Add(new ValidationException(errorMsg));
                }
            }

            if (valex.Errors.Count > 0)
            {
                throw valex;
            }
        }

        /// <summary>
        /// Closes an instance whatever its state: every job not yet treated is completed with the
        /// closure reason as its comment, and the instance is stamped closed and flagged
        /// ForcedClosure with that same reason. Jobs already treated keep their own values.
        /// </summary>
        public async Task ForceClosureAsync(ForceClosure forceClosureInfo)
        {
            if (forceClosureInfo is null)
            {
                throw new ArgumentNullException(nameof(forceClosureInfo));
            }

            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            ThrowHelper.EnsureTenantId(cntx.AbpSession.TenantId);
            var userId = cntx.AbpSession.UserId;
            var tenantId = cntx.AbpSession.TenantId!.Value;
            var timestamp = Abp.Timing.Clock.Now.Truncate();
            var instance = await cntx.WorkflowInstances
                .FirstOrDefaultAsync(x => x.Id == forceClosureInfo.InstanceId);
            if (instance is null || instance.TenantId != tenantId)
            {
                throw new ValidationException(L("Workflows.WorkflowInstance.NotFound"));
            }
            // Open jobs are selected by a null TreatedOnUtc rather than by State.
            var jobs = await cntx.Jobs
                .Where(x => x.InstanceId == instance.Id && x.TreatedOnUtc == null)
                .ToListAsync();
            foreach (var j in jobs)
            {
                j.State = JobState.Completed;
                j.Comment = forceClosureInfo.ForcedClosureReason;
                j.TreatedOnUtc = timestamp;
                j.TreatedByUserId = userId;
                cntx.Jobs.Update(j);
            }
            instance.ClosedOnUtc = timestamp;
            instance.ClosedByUserId = userId;
            instance.ForcedClosure = true;
            instance.ForcedClosureReason = forceClosureInfo.ForcedClosureReason;
            cntx.WorkflowInstances.Update(instance);
        }

        /// <summary>
        /// Moves an instance on from one job. With a choice id it adds one WaitingCommitment job
        /// per target of that choice; without one it treats the job as the end of its branch and
        /// closes the instance when no other job is still open. In both cases the source job is
        /// completed afterwards.
        /// </summary>
        public async Task ForwardAsync(ForwardWorkflow forwardInfo)
        {
            if (forwardInfo is null)
            {
                throw new ArgumentNullException(nameof(forwardInfo));
            }

            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            ThrowHelper.EnsureTenantId(cntx.AbpSession.TenantId);
            var userId = cntx.AbpSession.UserId;
            var tenantId = cntx.AbpSession.TenantId!.Value;
            var timestamp = Abp.Timing.Clock.Now.Truncate();
            var fromJob = await cntx.Jobs
                .FirstOrDefaultAsync(x => x.Id == forwardInfo.JobId);
            if (fromJob is null || fromJob.TenantId != tenantId)
            {
                throw new ValidationException(L("Workflows.FromJob.NotFound"));
            }

            var instance = await cntx.WorkflowInstances
                .FirstOrDefaultAsync(x => x.Id == fromJob.InstanceId);
            if (instance is null)
            {
                throw new ValidationException(L("Workflows.WorkflowInstance.NotFound"));
            }
            var def = instance.SerializedDefinition.DeserializeFromJson<WorkflowDefinitionInfo>()!;
            var fromStep = def.Steps.FirstOrDefault(x => x.Id == fromJob.StepId);
            if (fromStep is null)
            {
                throw new ValidationException(L("Workflows.FromStep.NotFound"));
            }

            if (forwardInfo.ChoiceId.IsPresent())
            {
                // The choice is looked up only among the source step's choices in the snapshot, so
                // a choice belonging to another step is rejected.
                var choice = fromStep.Choices.FirstOrDefault(x => x.Id == forwardInfo.ChoiceId);
                if (choice is null)
                {
                    throw new ValidationException(L("Workflows.Choice.NotFound"));
                }

                // Validation runs before any job is added, so one invalid target aborts the whole
                // forward with no new jobs.
                await EnsureChoiceValidityForForwardingAsync(tenantId, cntx, def, choice);
                foreach (var target in choice.Targets)
                {
                    var step = def.Steps.First(x => x.Id == target.TargetStepId);
                    // Skips a target when a non-completed job already follows this source job on
                    // that step. For targets S2 and S3 where an open successor on S2 already
                    // exists, only the S3 job is added.
                    if (await cntx.Jobs
                        .CountAsync(x => 
                            x.InstanceId == instance.Id &&
                            x.PrevJobId == fromJob.Id &&
                            x.StepId == step.Id &&
                            x.State != JobState.Completed
                        ) > 0)
                    {
                        continue;
                    }

                    // A chosen user is applied only to steps assigned to a user and is matched by
                    // target id; in every other case the new job has no assigned user, and the
                    // user is not checked against the unit here.
                    TargetUserAssignment? tua = null;
                    if (step.AssignOption == JobAssignOption.User
                        && forwardInfo.UserAssignment is not null)
                    {
                        tua = forwardInfo.UserAssignment
                            .FirstOrDefault(x => x.TargetId == target.Id);
                    }

                    // The job goes to the target step's unit, with the manager flag set only for
                    // the Manager option and the priority taken from the step.
                    var nextJob = cntx.Jobs.Add(new Job
                    {
                        Id = Guid.NewGuid().ToString(),
                        TenantId = tenantId,
                        InstanceId = instance.Id,
                        PrevJobId = fromJob.Id,
                        AssignedToManager = step.AssignOption == JobAssignOption.Manager,
                        AssignedOUId = step.OUTratamientoId,
                        AssigneeUserId = userId,
                        AssignedUserId = tua?.UserId,
                        State = JobState.WaitingCommitment,
                        Priority = step.JobPriority,
                        CreatedOnUtc = timestamp,
                        CreatedByUserId = userId,
                        ExpirationDate = step.DaysToExpiration is null
                            ? null
                            : timestamp.AddDays(step.DaysToExpiration.Value),
                        StepId = step.Id,
                    });
                }
            }
            else
            {
                // Counts the other open jobs of the instance, leaving out the source job, whose
                // completion below is not saved yet. With two parallel branches, ending the first
                // leaves a count of 1 and the instance open; ending the second gives 0 and closes
                // it.
                var totalJobsToClose = await cntx.Jobs
                    .CountAsync(x => x.InstanceId == instance.Id && x.State != JobState.Completed && x.Id != fromJob.Id);
                if (totalJobsToClose == 0)
                {
                    instance.ClosedOnUtc = timestamp;
                    instance.ClosedByUserId = userId;
                    cntx.WorkflowInstances.Update(instance);
                }
            }

            // Placed after both branches so the source job is completed either way, with its
            // taken-by fields cleared.
            fromJob.State = JobState.Completed;
            fromJob.TreatedOnUtc = timestamp;
            fromJob.TreatedByUserId = userId;
            fromJob.Comment = forwardInfo.Comment;
            fromJob.TakenAtUtc = null;
            fromJob.TakenByUserId = null;
            cntx.Jobs.Update(fromJob);
        }

        /// <summary>
        /// Serves definitions from the per-tenant cache, loading the tenant on first use. The
        /// returned object is the cached one itself, so a caller that changes it changes what later
        /// calls see; the flag chooses between a ValidationException and null when the id is
        /// unknown.
        /// </summary>
        public WorkflowDefinitionInfo? GetDefinitionById(
            int tenantId, string workflowId, bool throwValidationExceptionIfNotFound = true)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            if (string.IsNullOrWhiteSpace(workflowId))
            {
                throw new ArgumentException($"'{nameof(workflowId)}' cannot be null or whitespace.", nameof(workflowId));
            }

            CacheDefinitions(tenantId);
            if (_definitionCache.ContainsKey(tenantId))
            {
                var def = _definitionCache[tenantId].FirstOrDefault(x => x.Id == workflowId);
                if (def is not null)
                {
                    return def;
                }
            }

            if (throwValidationExceptionIfNotFound)
            {
                throw new ValidationException(L("Workflows.WorkflowDefinition.NotFound"));
            }
            return null;
        }

        /// <summary>
        /// Boolean form of EnsureDefinitionIsValidForStart; only ValidationException is turned into
        /// false, other exceptions still propagate.
        /// </summary>
        public bool IsValidForStart(WorkflowDefinitionInfo def)
        {
            if (def is null)
            {
                throw new ArgumentNullException(nameof(def));
            }

            try
            {
                EnsureDefinitionIsValidForStart(def);
                return true;
            }
            catch (ValidationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads one definition straight from the database in the caller's unit of work, bypassing
        /// the cache, so it reflects current data. The tenant is compared after loading, so another
        /// tenant's id counts as not found; the graph is built the same way as in CacheDefinitions.
        /// </summary>
        public async Task<WorkflowDefinitionInfo?> LoadWorkflowDefinitionByIdAsync(int tenantId, string workflowId, bool throwValidationExceptionIfNotFound = true)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            if (string.IsNullOrWhiteSpace(workflowId))
            {
                throw new ArgumentException($"'{nameof(workflowId)}' cannot be null or whitespace.", nameof(workflowId));
            }

            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var def = await cntx.WorkflowDefinitions
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == workflowId);
            if (def is not null && def.TenantId == tenantId)
            {
                var wf = _objectMapper.Map<WorkflowDefinitionInfo>(def);

                wf.OrganizationUnits = _objectMapper.Map<ICollection<WorkflowDefinitionOUInfo>>(await cntx.WorkflowDefinitionsOUs
                    .AsNoTracking()
                    .Include(p => p.OrganizationUnit)
                    .Where(x => x.WorkflowId == wf.Id)
                    .OrderBy(x => x.CreationTime)
                    .ToListAsync());
                wf.Steps = _objectMapper.Map<ICollection<StepInfo>>(await cntx.Steps
                    .AsNoTracking()
                    .Where(x => x.WorkflowId == wf.Id)
                    .OrderBy(x => x.CreationTime)
                    .ToListAsync());

                foreach (var step in wf.Steps)
                {
                    // Unit resolution, choices and targets are handled per step exactly as in
                    // CacheDefinitions.
                    step.OUTratamiento = wf.OrganizationUnits.FirstOrDefault(x => x.OrganizationUnitId == step.OUTratamientoId);
                    step.Choices = _objectMapper.Map<ICollection<ChoiceInfo>>(await cntx.Choices
                        .AsNoTracking()
                        .Where(x => x.StepId == step.Id)
                        .OrderBy(x => x.CreationTime)
                        .ToListAsync());
                    
                    foreach (var choice in step.Choices)
                    {
                        choice.Targets = _objectMapper.Map<ICollection<ChoiceTargetInfo>>(await cntx.ChoiceTargets
                            .AsNoTracking()
                            .Where(x => x.ChoiceId == choice.Id)
                            .OrderBy(x => x.CreationTime)
                            .ToListAsync());
                    }
                }

                return wf;
            }
            if (throwValidationExceptionIfNotFound)
            {
                throw new ValidationException(L("Workflows.WorkflowDefinition.NotFound"));
            }
            return null;
        }

        /// <summary>
        /// The same read, called with whether the organization units are wanted; they always come
        /// with the definition.
        /// </summary>
        public Task<WorkflowDefinitionInfo?> LoadWorkflowDefinitionByIdAsync(int tenantId, string workflowId, bool loadOrgUnits, bool throwValidationExceptionIfNotFound = true)
        {
            return LoadWorkflowDefinitionByIdAsync(tenantId, workflowId, throwValidationExceptionIfNotFound);
        }

        /// <summary>
        /// Returns the snapshot stored on the instance, i.e. the definition as it was at start,
        /// including any unit override applied then. Unlike the other lookups it checks tenantId
        /// itself and reports a missing instance with a UserFriendlyException.
        /// </summary>
        public async Task<WorkflowDefinitionInfo> LoadWorkflowDefinitionForInstanceAsync(int tenantId, string instanceId)
        {
            if (tenantId <= 0)
            {
                throw new ArgumentException("Argument tenantId must be greater than zero!");
            }
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                throw new ArgumentException("Argument instanceId is null or empty!");
            }

            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var instance = await cntx.WorkflowInstances
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == instanceId);
            if (instance is null || instance.TenantId != tenantId)
            {
                throw new Abp.UI.UserFriendlyException(L("Workflows.WorkflowInstance.NotFound"));
            }
            return instance.SerializedDefinition.DeserializeFromJson<WorkflowDefinitionInfo>()!;
        }

        /// <summary>
        /// Postpones a job by completing it with PosponedTo and the comment, and adding a
        /// replacement on the same step, unit and assignments. The replacement starts InProgress
        /// rather than WaitingCommitment, keeps the original AssigneeUserId, expires at the
        /// requested date and points back to the postponed job.
        /// </summary>
        public async Task PosponeAsync(PosponeJob input)
        {
            if (input is null)
            {
                throw new ArgumentNullException(nameof(input));
            }

            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            ThrowHelper.EnsureTenantId(cntx.AbpSession.TenantId);
            var userId = cntx.AbpSession.UserId;
            var tenantId = cntx.AbpSession.TenantId!.Value;
            var timestamp = Abp.Timing.Clock.Now.Truncate();
            var fromJob = await cntx.Jobs
                .FirstOrDefaultAsync(x => x.Id == input.JobId);
            if (fromJob is null || fromJob.TenantId != tenantId)
            {
                throw new ValidationException(L("Workflows.FromJob.NotFound"));
            }
            
            cntx.Jobs.Add(new Job
            {
                Id = Guid.NewGuid().ToString(),
                TenantId = tenantId,
                InstanceId = fromJob.InstanceId,
                PrevJobId = fromJob.Id,
                AssignedOUId = fromJob.AssignedOUId,
                AssignedToManager = fromJob.AssignedToManager,
                AssigneeUserId = fromJob.AssigneeUserId,
                AssignedUserId = fromJob.AssignedUserId,
                State = JobState.InProgress,
                Priority = fromJob.Priority,
                CreatedOnUtc = timestamp,
                CreatedByUserId = userId,
                ExpirationDate = input.PosponeTo,
                StepId = fromJob.StepId,
            });
            fromJob.PosponedTo = input.PosponeTo;
            fromJob.Comment = input.Comment;
            fromJob.TreatedOnUtc = timestamp;
            fromJob.TreatedByUserId = userId;
            fromJob.TakenAtUtc = null;
            fromJob.TakenByUserId = null;
            fromJob.State = JobState.Completed;
            cntx.Jobs.Update(fromJob);
        }

        /// <summary>
        /// Starts an instance with direct SQL through the given SqlServerApi rather than the EF
        /// context, for a tenant, user and definition supplied by the caller; it does not run
        /// EnsureDefinitionIsValidForStart itself. Two commands are executed at once, the instance
        /// row first so the job's InstanceId refers to an existing row, and the new instance id is
        /// returned.
        /// </summary>
        public string StartWorkflow(SqlServerApi dbapi, WorkflowDefinitionInfo definition, StartWorkflow startInfo, int tenantId, long userId)
        {
            if (dbapi is null)
            {
                throw new ArgumentNullException(nameof(dbapi));
            }
            if (definition is null)
            {
                throw new ArgumentNullException(nameof(definition));
            }
            if (startInfo is null)
            {
                throw new ArgumentNullException(nameof(startInfo));
            }

            var workflowId = default(string);
            var assignedUserId = 0L;

            var initialStep = definition.Steps.FirstOrDefault(x => x.Id == definition.InitialStepId!)!;
            // A positive unit id overrides the initial step's unit; the passed definition is
            // changed in place, so the override also ends up in the snapshot serialized below and
            // in the caller's object.
            if (startInfo.OUTreatmentId is not null && startInfo.OUTreatmentId > 0)
            {
                var ou = definition.OrganizationUnits.FirstOrDefault(x => x.OrganizationUnitId == startInfo.OUTreatmentId);
                if (ou is null)
                {
                    throw new ValidationException(L("Workflows.Val.Starting.StartInfoOUTratamientoNotFound"));
                }
                initialStep.OUTratamiento = ou;
                initialStep.OUTratamientoId = ou.OrganizationUnitId;
                if (startInfo.AssignedUserId is not null && startInfo.AssignedUserId > 0)
                {
                    // Membership check: the query yields the user id when the user belongs to the
                    // unit and the link is not deleted, and no row otherwise.
                    using (var cmd = dbapi.CreateCommand(CommandType.Text))
                    {
                        cmd.CommandText = @"select [UserId] from [dbo].[AbpUserOrganizationUnits] with (nolock)
                                           where [UserId] = @p_UserId
                                             and [OrganizationUnitId] = @p_OrganizationUnitId
                                             and [IsDeleted] = 0";
                        cmd.Parameters.Add(new SqlParameter("@p_UserId", SqlDbType.BigInt) { Value = startInfo.AssignedUserId });
                        cmd.Parameters.Add(new SqlParameter("@p_OrganizationUnitId", SqlDbType.BigInt) { Value = ou.OrganizationUnitId });
                        var n = dbapi.ExecuteScalar(cmd);
                        // Both null and DBNull become 0, meaning not a member; any other value is
                        // the user id itself.
                        assignedUserId = (Convert.IsDBNull(n) || n is null) ? 0 : Convert.ToInt64(n);
                    }
                    if (assignedUserId == 0)
                    {
                        throw new ValidationException(L("Workflows.Val.Starting.StartInfoAssignedUserNotFound"));
                    }
                }
            }

            var timestamp = Abp.Timing.Clock.Now.Truncate();

            // Create instance and first job associated with the workflow.
            
            // 1. Workflow Instance
            workflowId = Guid.NewGuid().ToString();
            // Columns are added one by one; the optional ones are left out of the insert entirely
            // when the start info has no value for them.
            var insert = new InsertStatement(new DatabaseObject("Workflows", "WorkflowInstance"));
            insert.Columns.Add(new SetColumn("Id", DataType.AnsiString, workflowId));
            insert.Columns.Add(new SetColumn("TenantId", DataType.Int, tenantId));
            insert.Columns.Add(new SetColumn("SerializedDefinition", DataType.Text, definition.SerializeToJson()));
            // Only EventId is conditional among the event fields; name, type and source are always
            // written, even when null.
            if (startInfo.EventId.IsPresent())
            {
                insert.Columns.Add(new SetColumn("EventId", DataType.AnsiText, startInfo.EventId));
            }
            insert.Columns.Add(new SetColumn("EventName", DataType.AnsiString, startInfo.EventName));
            insert.Columns.Add(new SetColumn("EventType", DataType.AnsiText, startInfo.EventType));
            insert.Columns.Add(new SetColumn("EventSource", DataType.AnsiText, startInfo.EventSource));
            if (startInfo.EventExpirationDate.HasValue)
            {
                insert.Columns.Add(new SetColumn("EventExpirationDate", DataType.DateTime, startInfo.EventExpirationDate.Value));
            }
            if (startInfo.OUTreatmentId is not null && startInfo.OUTreatmentId > 0)
            {
                insert.Columns.Add(new SetColumn("OUTreatmentId", DataType.Long, startInfo.OUTreatmentId.Value));
            }
            if (startInfo.AssignedUserId is not null && startInfo.AssignedUserId > 0)
            {
                insert.Columns.Add(new SetColumn("AssignedUserId", DataType.Long, startInfo.AssignedUserId.Value));
            }
            if (startInfo.PersonId is not null && startInfo.PersonId > 0)
            {
                insert.Columns.Add(new SetColumn("PersonId", DataType.Long, startInfo.PersonId.Value));
            }
            insert.Columns.Add(new SetColumn("TreatmentEndpoint", DataType.AnsiText, startInfo.TreatmentEndpoint));
            insert.Columns.Add(new SetColumn("ViewEndpoint", DataType.AnsiText, startInfo.ViewEndpoint));
            insert.Columns.Add(new SetColumn("CreatedOnUtc", DataType.DateTime, timestamp));
            insert.Columns.Add(new SetColumn("CreatedByUserId", DataType.Long, userId));

            using (var cmd = dbapi.InsertCmdBuilder.BuildCommand(insert))
            {
                Logger.WriteCommand(cmd, $"Creating workflow {{{workflowId}}}...");
                dbapi.ExecuteNonQuery(cmd);
            }

            // 2. First job
            insert = new InsertStatement(new DatabaseObject("Workflows", "Job"));
            insert.Columns.Add(new SetColumn("Id", DataType.AnsiString, Guid.NewGuid().ToString()));
            insert.Columns.Add(new SetColumn("InstanceId", DataType.AnsiString, workflowId));
            insert.Columns.Add(new SetColumn("AssignedOUId", DataType.Long, initialStep.OUTratamientoId));
            // The manager flag is written as 1 or 0 and, below, the state as the enum name and the
            // priority as its integer value.
            insert.Columns.Add(new SetColumn("AssignedToManager", DataType.Bool, initialStep.AssignOption == JobAssignOption.Manager ? 1 : 0));
            // Set only when the membership check above passed, which needs both a unit override
            // and an assigned user.
            if (assignedUserId != 0)
            {
                insert.Columns.Add(new SetColumn("AssignedUserId", DataType.Long, assignedUserId));
            }
            insert.Columns.Add(new SetColumn("State", DataType.AnsiString, Enum.GetName(JobState.WaitingCommitment)!));
            insert.Columns.Add(new SetColumn("Priority", DataType.Int, (int)initialStep.JobPriority));
            if (initialStep.DaysToExpiration.HasValue)
            {
                insert.Columns.Add(new SetColumn("ExpirationDate", DataType.DateTime, timestamp.AddDays(initialStep.DaysToExpiration.Value)));
            }
            insert.Columns.Add(new SetColumn("StepId", DataType.AnsiString, initialStep.Id));
            insert.Columns.Add(new SetColumn("TenantId", DataType.Int, tenantId));
            insert.Columns.Add(new SetColumn("CreatedOnUtc", DataType.DateTime, timestamp));
            insert.Columns.Add(new SetColumn("CreatedByUserId", DataType.Long, userId));

            using (var cmd = dbapi.InsertCmdBuilder.BuildCommand(insert))
            {
                Logger.WriteCommand(cmd, $"Creating first job for workflow {{{workflowId}}}...");
                dbapi.ExecuteNonQuery(cmd);
            }

            return workflowId;
        }

        /// <summary>
        /// Starts an instance through the EF context using the session tenant and user: it copies
        /// the cached definition, validates it, applies an optional unit and user override, then
        /// adds the instance and its first job, which are saved when the unit of work saves.
        /// Returns the new instance id.
        /// </summary>
        public string StartWorkflow(StartWorkflow startInfo)
        {
            Abp.Authorization.Users.UserOrganizationUnit? ouu = default;

            if (startInfo is null)
            {
                throw new ArgumentNullException(nameof(startInfo));
            }

            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            ThrowHelper.EnsureTenantId(cntx.AbpSession.TenantId);
            var tenantId = cntx.AbpSession.TenantId!.Value;
            var userId = cntx.AbpSession.UserId;

            // A copy of the cached definition, so a unit override below stays with this start.
            var def = GetDefinitionById(tenantId, startInfo.WorkflowId)!.SerializeToJson().DeserializeFromJson<WorkflowDefinitionInfo>()!;
            EnsureDefinitionIsValidForStart(def!);
            var initialStep = def.Steps.FirstOrDefault(x => x.Id == def.InitialStepId!)!;

            if (startInfo.OUTreatmentId is not null && startInfo.OUTreatmentId > 0)
            {
                var ou = def.OrganizationUnits.FirstOrDefault(x => x.OrganizationUnitId == startInfo.OUTreatmentId);
                if (ou is null)
                {
                    throw new ValidationException(L("Workflows.Val.Starting.StartInfoOUTratamientoNotFound"));
                }
                initialStep.OUTratamiento = ou;
                initialStep.OUTratamientoId = ou.OrganizationUnitId;
                if(startInfo.AssignedUserId is not null && startInfo.AssignedUserId > 0)
                {
                    // The assigned user must belong to the override unit in the same tenant,
                    // through a link that is not deleted.
                    ouu = cntx.UserOrganizationUnits
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId &&
                        x.UserId == startInfo.AssignedUserId &&
                        x.OrganizationUnitId == ou.OrganizationUnitId &&
                        !x.IsDeleted)
                    .FirstOrDefault();
                    if (ouu is null)
                    {
                        throw new ValidationException(L("Workflows.Val.Starting.StartInfoAssignedUserNotFound"));
                    }
                }
            }

            var timestamp = Abp.Timing.Clock.Now.Truncate();

            // The instance stores the snapshot with any override and records AssignedUserId as
            // given; the job only receives a user from the membership row. With AssignedUserId 12
            // but no unit override, the instance records 12 while the first job stays unassigned,
            // since the check runs only inside the unit branch.
            var instance = new WorkflowInstance {
                Id = Guid.NewGuid().ToString(),
                TenantId = tenantId,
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
                CreatedOnUtc = timestamp,
                CreatedByUserId = userId,
            };

            var job = new Job {
                Id = Guid.NewGuid().ToString(),
                TenantId = tenantId,
                InstanceId = instance.Id,
                AssignedOUId = initialStep.OUTratamientoId,
                AssignedToManager = initialStep.AssignOption == JobAssignOption.Manager,
                AssignedUserId = ouu?.UserId,
                State = JobState.WaitingCommitment,
                Priority = initialStep.JobPriority,
                CreatedOnUtc = instance.CreatedOnUtc,
                CreatedByUserId = userId,
                ExpirationDate = initialStep.DaysToExpiration is null
                    ? null
                    : timestamp.AddDays(initialStep.DaysToExpiration.Value),
                StepId = initialStep.Id
            };

            cntx.WorkflowInstances.Add(instance);
            cntx.Jobs.Add(job);

            return instance.Id;
        }

        /// <summary>
        /// Assigns an instance's first job to a user while it is still untouched, returning false
        /// instead of throwing for any unmet condition. The instance must exist in the tenant and
        /// its snapshot must deserialize; it must have exactly one job, on the initial step and
        /// untreated; the user must exist in the tenant, not be deleted and belong to exactly one
        /// non-deleted unit that the definition links.
        /// </summary>
        public bool TryAssignFirstJobToUser(int tenantId, long userId, string instanceId)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            ThrowHelper.EnsureUserId(userId);

            if (string.IsNullOrWhiteSpace(instanceId))
            {
                throw new ArgumentException("Argument instanceId canno be null or empty.", nameof(instanceId));
            }

            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var instance = cntx.WorkflowInstances
                .AsNoTracking()
                .FirstOrDefault(x => x.Id == instanceId);
            if (instance is null || instance.TenantId != tenantId)
            {
                return false;
            }

            var def = instance
                .SerializedDefinition
                .DeserializeFromJson<WorkflowDefinitionInfo>();
            if (def is null)
            {
                return false;
            }
            var startStep = def.Steps.FirstOrDefault(x => x.Id == def.InitialStepId!);

            // Tracked query, because the job is modified below.
            var jobs = cntx.Jobs.Where(x => x.InstanceId == instance.Id).ToList();
            if (jobs.Count == 0)
            {
                return false;
            }
            // More than one job, or a job already treated or on another step, means the instance
            // has moved on.
            if (jobs.Count > 1 ||
                jobs[0].StepId != startStep!.Id ||
                jobs[0].TreatedOnUtc is not null)
            {
                return false;
            }

            var user = cntx.Users
                .AsNoTracking()
                .FirstOrDefault(x => x.Id == userId);
            if (user is null ||
                user.TenantId != tenantId ||
                user.IsDeleted)
            {
                return false;
            }

            var userOUs = cntx.UserOrganizationUnits
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && x.UserId == user.Id && !x.IsDeleted)
                .ToList();
            // Exactly one unit is required so the target unit is unambiguous; a user in units 7
            // and 9 gets false even if the definition links both.
            if (userOUs.Count == 0 || userOUs.Count > 1)
            {
                return false;
            }

            var wfOU = def.OrganizationUnits.FirstOrDefault(x => x.OrganizationUnitId == userOUs[0].OrganizationUnitId);
            if (wfOU is null)
            {
                return false;
            }

            // The job's unit is replaced by the user's unit, which may differ from the initial
            // step's unit.
            jobs[0].AssignedOUId = wfOU.OrganizationUnitId;
            jobs[0].AssignedUserId = user.Id;
            cntx.Jobs.Update(jobs[0]);
            return true;
        }
    }
}
