/*
 * Runs the lifecycle of control executions, risk evaluations and action plans for one tenant
 * inside the current unit of work. Executions and evaluations each form a chain per control or
 * risk node, linked by previous and next ids, and the head of the chain is the row with no next
 * id. The private Create helpers append a new head and set the owner's state to Running without
 * saving; the public entry points check their input, call those helpers and save. Registering a
 * result closes the head and may open an action plan, which puts the owner in EnPlan. For a
 * control, registering may instead restart evaluations of its linked risks. An action plan moves
 * from step 1 to step 2, and step 2 opens a follow-up execution or evaluation; a registered risk
 * evaluation is then pushed up the risk map as the worst child of each ancestor.
 */
using Abp.Domain.Services;
using Abp.EntityFrameworkCore.Uow;
using Abp.Timing;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.RoModule.Operational;
using Peltafen.Compliance.RoModule.Parametrization;
using Peltafen.Compliance.RoModule.Universal;

namespace Peltafen.Compliance.RoModule
{
    /// <summary>
    /// Each public method reads the ComplianceDbContext of the active unit of work and commits with
    /// SaveChangesAsync before returning. The private helpers only stage changes, so they must be
    /// called from a method that saves afterwards.
    /// </summary>
    public class RoProcessService : DomainService
    {
        public RoProcessService()
        {
            // Every L(...) key in this class is looked up in this localization source, so keys
            // such as RoControl.Msg.NotFound must exist under RO.
            LocalizationSourceName = "RO";
        }

        /// <summary>
        /// Appends a new execution to the control's chain, marks the control Running and returns
        /// the new id. It only stages changes, so the caller must save. planDeAccionId is stored as
        /// InPlanDeAccionId; it is null when the execution is started directly and set when a
        /// plan's step 2 starts it. Each string in systemLogs becomes one log row on the new
        /// execution.
        /// </summary>
        private async Task<string> CreateControlEjecucionAsync(
            int tenantId,
            long userId,
            string planDeAccionId,
            RoCreateControlEjecucionEditInput input,
            params string[] systemLogs)
        {
            RoClobData notaPlanificacion = null;
            DateTime timestamp = DateTimeExtensions.Truncate(Clock.Now);
            // Changes staged on this context are written by the caller's SaveChangesAsync, not
            // here.
            ComplianceDbContext cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();

            // Now check if control is something valid for this operation.
            var control = await cntx.RoControl.FirstOrDefaultAsync(x => x.Id == input.ControlId);
            // A control that exists under another tenant raises the same not-found message as a
            // missing one.
            if (control is null || control.TenantId != tenantId)
            {
                throw new UserFriendlyException(L("RoControl.Msg.NotFound"));
            }

            // Create the new node if we are running here...
            if (input.NotaPlanificacion.IsPresent())
            {
                // The planning note is stored only when present; otherwise NotaPlanificacionId
                // stays null.
                notaPlanificacion = RoClobData.CreateNew(tenantId, input.NotaPlanificacion);
                cntx.RoClobData.Add(notaPlanificacion);
            }

            // Now search for the current one
            var prevEvaluation = await cntx.RoControlEjecucion.FirstOrDefaultAsync(x => x.ControlId == control.Id && x.NextEjecutionId == null);

            // And create the relationship.
            var id = $"{Guid.NewGuid()}@{tenantId}";
            // Ids are a new GUID followed by @ and the tenant id, so tenant 7 gets ids ending in
            // @7. The new row has no NextEjecutionId, which makes it the head, and Efectividad
            // starts as Inefectivo until a result is registered.
            cntx.RoControlEjecucion.Add(new RoControlEjecucion
            {
                Id = id,
                TenantId = tenantId,
                ControlId = control.Id,
                PrevEjecutionId = prevEvaluation?.Id,
                CreatedOnUtc = timestamp,
                CreatedByUserId = userId,
                InPlanDeAccionId = planDeAccionId,

                AsignadoOUId = input.AsignadoOUId,
                AsignadoUserId = input.AsignadoUserId,
                NotaPlanificacionId = notaPlanificacion?.Id,
                FechaInicioProgramada = input.FechaInicioProgramada,
                FechaFinalProgramada = input.FechaFinalProgramada,
                Efectividad = RoEfectividad.Inefectivo,
            });

            // Link previous evaluation with the new one.
            if (prevEvaluation is not null)
            {
                // Pointing the old head at the new row leaves a single row per control with a null
                // NextEjecutionId, which is how the head lookups in this class find the current
                // execution.
                prevEvaluation.NextEjecutionId = id;
                cntx.RoControlEjecucion.Update(prevEvaluation);
            }

            // Save logs if any.
            if (systemLogs is not null && systemLogs.Length > 0)
            {
                foreach (var s in systemLogs)
                {
                    // The log rows refer to the new execution by the id built above, before
                    // anything is saved.
                    cntx.RoControlEjecucionSystemLog.Add(new RoControlEjecucionSystemLog()
                    {
                        LogData = s,
                        TenantId = tenantId,
                        ControlEjecucionId = id,
                    });
                }
            }

            // When the process began, just update and we are done.
            control.EjecucionState = RoControlEjecucionState.Running;
            // While the control is Running, CreateControlEjecucionOrGetTheCurrentOneAsync returns
            // the existing head instead of creating another one.
            cntx.RoControl.Update(control);
            return id;
        }

        /// <summary>
        /// Returns the id of the open execution for a control and creates one only when the control
        /// is NotRunning. A control in EnPlan is rejected, because its next execution is created by
        /// step 2 of the action plan. For a Running control the open execution is the head with no
        /// FechaEjecucionUtc.
        /// </summary>
        public async Task<string> CreateControlEjecucionOrGetTheCurrentOneAsync(
            int tenantId,
            long userId,
            RoCreateControlEjecucionEditInput input)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            ThrowHelper.EnsureUserId(userId);
            if (input is null) throw new ArgumentNullException(nameof(input));
            var cntx = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();
            // The user is read only to put the name and surname into log messages.
            var user = await cntx.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == userId);
            // Loaded untracked only for these checks; CreateControlEjecucionAsync loads its own
            // tracked copy to change the state.
            var control = await cntx.RoControl.AsNoTracking().FirstOrDefaultAsync(x => x.Id == input.ControlId);
            if (control is null || control.TenantId != tenantId) throw new UserFriendlyException(L("RoControl.Msg.NotFound"));
            if (control.EjecucionState == RoControlEjecucionState.EnPlan) throw new UserFriendlyException(L("RoControl.Val.EjecucionState.Invalid"));

            if (control.EjecucionState == RoControlEjecucionState.NotRunning)
            {
                // We are going to start evaluating this...
                var ejecId = await CreateControlEjecucionAsync(
                    tenantId,
                    userId,
                    null,
                    input,
                    L("RoControlEjecucion.SysLog.Created", user.Name, user.Surname));
                // The new execution, its log and the control's new state are saved in one call.
                await CurrentUnitOfWork.SaveChangesAsync();
                return ejecId;
            }
            else
            {
                // It's already running, search for the running one...
                var eval = await cntx.RoControlEjecucion.AsNoTracking().FirstOrDefaultAsync(x =>
                    x.ControlId == control.Id &&
                    x.FechaEjecucionUtc == null &&
                    x.NextEjecutionId == null);

                // Reached when the control is Running but its head already has a
                // FechaEjecucionUtc, or when no head exists.
                if (eval is null)
                {
                    // ERROR!!
                    throw new UserFriendlyException(L("RoControl.Val.EjecucionNotFound"));
                }
                else
                {
                    return eval.Id;
                }
            }
        }

        /// <summary>
        /// Closes an open execution with the user's result. It checks the input, stores the
        /// comment, then either opens an action plan, which puts the control in EnPlan, or may
        /// start evaluations of linked risks. It then stamps the execution and saves once. The
        /// control ends NotRunning unless a plan was created.
        /// </summary>
        public async Task RegisterControlEjecucionAsync(
            int tenantId,
            long userId,
            RoControlEjecucionEditInput input)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            ThrowHelper.EnsureUserId(userId);
            if (input is null) throw new ArgumentNullException(nameof(input));
            var cntx = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();
            var user = await cntx.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == userId);

            // FYI: This check should be made outside, since the ui is where the user needs to be notified about it
            var ejec = await cntx.RoControlEjecucion.FirstOrDefaultAsync(x => x.Id == input.ControlEjecucionId);
            // The tenant is checked as well, so an execution id from another tenant is reported as
            // not found.
            if (ejec is null || ejec.TenantId != tenantId)
            {
                throw new UserFriendlyException(L("RoControlEjecucion.Msg.NotFound"));
            }
            // A set FechaEjecucionUtc means the execution is already closed; registering again
            // would overwrite its result, so it throws.
            if (ejec.FechaEjecucionUtc != null)
            {
                throw new InvalidOperationException("Cannot register control execution of an already executed control.");
            }

            // Get entities
            var control = await cntx.RoControl.FirstOrDefaultAsync(x => x.Id == ejec.ControlId);

            // Now lets update...
            DateTime timestamp = DateTimeExtensions.Truncate(Clock.Now);
            // A comment record is created every time here, unlike the planning note, which is
            // stored only when present.
            RoClobData comentarioEjecucion = RoClobData.CreateNew(tenantId, input.ComentarioEjecucion);
            cntx.RoClobData.Add(comentarioEjecucion);

            // By default, we reset to no longer "In Plan"
            control.EjecucionState = RoControlEjecucionState.NotRunning;
            if (input.PlanDeAccion is not null)
            {
                // InputEntityId points back at this execution, so step 2 can copy its control,
                // assignees and due date into the follow-up execution. CurrentStep 1 means the
                // plan is waiting for its execution step.
                var plan = new RoPlanDeAccion()
                {
                    Id = $"{Guid.NewGuid()}@{tenantId}",
                    TenantId = tenantId,
                    TargetType = RoPlanDeAccionTargetType.Control,
                    InputEntityId = ejec.Id,

                    Title = input.PlanDeAccion.Title,
                    Details = input.PlanDeAccion.Details,
                    ResponsibleOUId = input.PlanDeAccion.ResponsibleOUId,
                    ResponsibleUserId = input.PlanDeAccion.ResponsibleUserId,
                    EstimatedCompletionDate = input.PlanDeAccion.EstimatedCompletionDate,

                    CurrentStep = 1,
                };
                cntx.RoPlanDeAccion.Add(plan);
                cntx.RoPlanDeAccionSystemLog.Add(
                    new RoPlanDeAccionSystemLog()
                    {
                        LogData = L("RoPlanDeAccion.SysLog.Created", L("RoControlEjecucion"), user.Name, user.Surname),
                        TenantId = tenantId,
                        PlanDeAccionId = plan.Id
                    });

                // Link states
                ejec.OutPlanDeAccionId = plan.Id;
                // The execution's own log records that a plan was launched from it.
                cntx.RoControlEjecucionSystemLog.Add(new RoControlEjecucionSystemLog()
                {
                    LogData = L("RoPlanDeAccion.SysLog.Launched"),
                    TenantId = tenantId,
                    ControlEjecucionId = ejec.Id,
                });

                // EnPlan makes CreateControlEjecucionOrGetTheCurrentOneAsync reject the control
                // until step 2 of the plan creates the next execution, which sets it back to
                // Running.
                control.EjecucionState = RoControlEjecucionState.EnPlan;
            }

            // "Auto plan": if the control was not effective, or we are registering back an effective and the previous execution had a plan, the related risks get evaluated again.
            if (input.PlanDeAccion is null && (input.Efectividad != RoEfectividad.Efectivo || input.Efectividad == RoEfectividad.Efectivo && ejec.InPlanDeAccionId.IsPresent()))
            {
                // riskIdQuery is not run on its own; EF folds it into the next query as a
                // subquery, so the linked risks load in one round trip.
                var riskIdQuery = cntx.RoRelationControlRisk.Where(x => x.ControlId == control.Id).Select(x => x.RiskId);
                // Risks are read untracked; any state change goes through
                // CreateRiskEvaluationAsync, which loads its own tracked copy of the node.
                var risks = await cntx.RoRiskMap.AsNoTracking().Where(x => riskIdQuery.Contains(x.Id)).ToListAsync();

                foreach (var risk in risks)
                {
                    // Disabled risks are skipped, because CreateRiskEvaluationAsync throws for
                    // them and would abort the whole registration.
                    if (risk.DisableEvaluation) continue;
                    // Only a risk with no evaluation in progress gets a new one; Running and
                    // EnPlan risks are only logged.
                    if (risk.EvaluationState == RoRiskEvaluationState.NotRunning)
                    {
                        // Create it...
                        var createCmd = new RoCreateRiskEvaluationEditInput
                        {
                            RiskId = risk.Id,
                            AsignadoOUId = await GetNodeResponsibleOUIdRecursivelyAsync(cntx, risk),
                            NotaPlanificacion = L("RoControlEjecución.Msg.RiskEvalStarted.Note", control.Name)
                        };
                        // Two log lines are passed, so the new evaluation records both who created
                        // it and that it came from a control execution. The OU is taken from the
                        // node or its nearest ancestor that has one.
                        var riskEvalId = await CreateRiskEvaluationAsync(
                            tenantId,
                            userId,
                            null,
                            createCmd,
                            L("RoRiskMapEvaluation.SysLog.Created", user.Name, user.Surname),
                            L("RoRiskMapEvaluation.SysLog.FromControlEjecucion"));
                        cntx.RoControlEjecucionSystemLog.Add(new RoControlEjecucionSystemLog()
                        {
                            LogData = (L("RoControlEjecucion.SysLog.RiskEvalStarted", risk.Name)).Ellipse(2048),
                            TenantId = tenantId,
                            ControlEjecucionId = ejec.Id,
                        });
                    }
                    else
                    {
                        // For a Running risk, a note naming this control is added to its open
                        // evaluation, the head with no FechaEvaluacionUtc. EnPlan risks get no
                        // such note.
                        if (risk.EvaluationState == RoRiskEvaluationState.Running)
                        {
                            var nullDate = default(DateTime?);
                            var queryForPendingPlan = cntx.RoRiskMapEvaluation.AsNoTracking()
                                .FirstOrDefaultAsync(x =>
                                    x.RiskNodeId == risk.Id &&
                                    x.NextEvaluationId == null &&
                                    x.FechaEvaluacionUtc == nullDate);
                            var pendingPlan = await queryForPendingPlan;
                            if (pendingPlan is not null)
                            {
                                cntx.RoRiskMapEvaluationSystemLog.Add(new RoRiskMapEvaluationSystemLog()
                                {
                                    LogData = (L("RoRiskMapEvaluation.SysLog.RiskEvalNotStarted", control.Name)).Ellipse(2048),
                                    TenantId = tenantId,
                                    EvaluationId = pendingPlan.Id
                                });
                            }
                        }
                        // The execution log names the risk and its state; the state label is
                        // looked up with the key RoRiskEvaluationState. followed by the enum's
                        // integer value.
                        cntx.RoControlEjecucionSystemLog.Add(new RoControlEjecucionSystemLog()
                        {
                            LogData = (string.Format(L("RoControlEjecucion.SysLog.RiskEvalNotStarted"), risk.Name, L($"RoRiskEvaluationState.{(int)risk.EvaluationState}"))).Ellipse(2048),
                            TenantId = tenantId,
                            ControlEjecucionId = ejec.Id,
                        });
                    }
                }
            }

            // Save back the operation.
            ejec.ComentarioEjecucionId = comentarioEjecucion.Id;
            // These fields close the execution. The non-null FechaEjecucionUtc is what later
            // lookups use to tell a finished head from an open one.
            ejec.Efectividad = input.Efectividad;
            ejec.FechaEjecucionUtc = timestamp;
            ejec.EjecutorUserId = userId;
            cntx.RoControlEjecucion.Update(ejec);
            cntx.RoControlEjecucionSystemLog.Add(
                new RoControlEjecucionSystemLog()
                {
                    LogData = L("RoControlEjecucion.SysLog.Completed", user.Name, user.Surname),
                    TenantId = tenantId,
                    ControlEjecucionId = ejec.Id
                });
            // control is tracked, and the state set earlier in this method, NotRunning or EnPlan,
            // is written here.
            cntx.RoControl.Update(control); // Or just update that state
            // One save writes the comment, the plan, the logs, any new risk evaluations and the
            // closed execution together.
            await CurrentUnitOfWork.SaveChangesAsync();
        }

        /// <summary>
        /// Step 1 of an action plan records its execution. The plan must be at CurrentStep 1 with
        /// no ExecutionTime. It stores the comment, stamps the user and the time, and moves the
        /// plan to step 2, the only step the other overload accepts.
        /// </summary>
        public async Task ProcessPlanDeAccionStepAsync(int tenantId, long userId, RoPlanDeAccionStep1EditInput input)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            ThrowHelper.EnsureUserId(userId);
            if (input is null) throw new ArgumentNullException(nameof(input));
            var cntx = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();
            var user = await cntx.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == userId);
            var plan = await cntx.RoPlanDeAccion.FirstOrDefaultAsync(x => x.Id == input.PlanDeAccionId);
            if (plan is null || plan.TenantId != tenantId) throw new UserFriendlyException(L("RoPlanDeAccion.Msg.NotFound"));
            // Both checks must pass: a set ExecutionTime or any step other than 1 throws before
            // anything is staged.
            if (plan.ExecutionTime is not null)
                throw new InvalidOperationException("Cannot process step 1, already processed.");
            if (plan.CurrentStep is not 1)
                throw new InvalidOperationException("Invalid current step for processing step 1.");

            var executionComment = RoClobData.CreateNew(tenantId, input.ExecutionComment);
            cntx.RoClobData.Add(executionComment);
            cntx.RoPlanDeAccionSystemLog.Add(new RoPlanDeAccionSystemLog()
            {
                LogData = L("RoPlanDeAccion.SysLog.Step1Processed", user.Name, user.Surname),
                TenantId = tenantId,
                PlanDeAccionId = plan.Id,
            });

            // Register it...
            plan.CurrentStep = 2;
            plan.ExecutionCommentId = executionComment.Id;
            plan.ExecutionUserId = user.Id;
            plan.ExecutionTime = DateTimeExtensions.Truncate(Clock.Now);
            cntx.RoPlanDeAccion.Update(plan);
            await CurrentUnitOfWork.SaveChangesAsync();
        }

        /// <summary>
        /// Step 2 verifies the plan and closes it. A control plan opens a follow-up execution and a
        /// risk-map plan opens a follow-up evaluation; each is tagged with this plan's id as
        /// InPlanDeAccionId, and its id is saved as OutputEntityId. CurrentStep becomes 0, so
        /// neither overload accepts the plan again.
        /// </summary>
        public async Task ProcessPlanDeAccionStepAsync(int tenantId, long userId, RoPlanDeAccionStep2EditInput input)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            ThrowHelper.EnsureUserId(userId);
            if (input is null) throw new ArgumentNullException(nameof(input));
            var cntx = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();
            var user = await cntx.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == userId);
            var plan = await cntx.RoPlanDeAccion.FirstOrDefaultAsync(x => x.Id == input.PlanDeAccionId);
            if (plan is null || plan.TenantId != tenantId) throw new UserFriendlyException(L("RoPlanDeAccion.Msg.NotFound"));
            if (plan.VerificationTime is not null)
                throw new InvalidOperationException("Cannot process step 2, already processed.");
            if (plan.CurrentStep is not 2)
                throw new InvalidOperationException("Invalid current step for processing step 2.");
            DateTime timestamp = DateTimeExtensions.Truncate(Clock.Now);

            // General stuff...
            var verificationOpinion = RoClobData.CreateNew(tenantId, input.VerificationOpinion);
            cntx.RoClobData.Add(verificationOpinion);
            cntx.RoPlanDeAccionSystemLog.Add(new RoPlanDeAccionSystemLog()
            {
                LogData = L("RoPlanDeAccion.SysLog.Step2Processed", user.Name, user.Surname),
                TenantId = tenantId,
                PlanDeAccionId = plan.Id,
            });

            // Stays null when the target type is neither Control nor RiskMapEvaluation, which
            // leaves OutputEntityId empty.
            string newOutputEntityId = null;

            // Check target to see if an execution should (or not) be created.
            if (plan.TargetType == RoPlanDeAccionTargetType.Control)
            {
                // A "Re-Ejecution" control is to be registered:
                var ejec = await cntx.RoControlEjecucion.AsNoTracking().FirstOrDefaultAsync(x => x.Id == plan.InputEntityId);
                if (ejec is null)
                    throw new InvalidOperationException("Associated ControlEjecucion not found.");
                // Only the control, the assignees and the end date are copied;
                // FechaInicioProgramada and the planning note are left empty on the follow-up.
                var nextInput = new RoCreateControlEjecucionEditInput()
                {
                    ControlId = ejec.ControlId,
                    AsignadoOUId = ejec.AsignadoOUId,
                    AsignadoUserId = ejec.AsignadoUserId,
                    FechaFinalProgramada = ejec.FechaFinalProgramada
                };
                // Moves the control from EnPlan to Running. Because InPlanDeAccionId is set,
                // registering the follow-up later as Efectivo still triggers a new evaluation of
                // the linked risks.
                newOutputEntityId = await CreateControlEjecucionAsync(
                    tenantId,
                    userId,
                    plan.Id,
                    nextInput,
                    L("RoControlEjecucion.SysLog.Created", user.Name, user.Surname),
                    L("RoControlEjecucion.SysLog.FromPlanDeAccion"));
            }
            else if (plan.TargetType == RoPlanDeAccionTargetType.RiskMapEvaluation)
            {
                // An "Evaluation" of the same risk is to be registered:
                var eval = await cntx.RoRiskMapEvaluation.AsNoTracking().FirstOrDefaultAsync(x => x.Id == plan.InputEntityId);
                if (eval is null)
                    throw new InvalidOperationException("Associated RiskMapEvaluation not found.");
                var nextInput = new RoCreateRiskEvaluationEditInput()
                {
                    RiskId = eval.RiskNodeId,
                    AsignadoOUId = eval.AsignadoOUId,
                    AsignadoUserId = eval.AsignadoUserId,
                    FechaFinalProgramada = eval.FechaFinalProgramada
                };
                // Moves the risk from EnPlan back to Running. If evaluation of the risk was
                // disabled in the meantime, CreateRiskEvaluationAsync throws and this step ends
                // before SaveChangesAsync.
                newOutputEntityId = await CreateRiskEvaluationAsync(
                    tenantId,
                    userId,
                    plan.Id,
                    nextInput,
                    L("RoRiskMapEvaluation.SysLog.Created", user.Name, user.Surname),
                    L("RoRiskMapEvaluation.SysLog.FromPlanDeAccion"));
            }

            // Register it...
            plan.OutputEntityId = newOutputEntityId;
            // Step 0 marks the plan as finished.
            plan.CurrentStep = 0;
            plan.VerificationOpinionId = verificationOpinion.Id;
            plan.VerificationUserId = user.Id;
            plan.VerificationTime = timestamp;
            plan.Efectividad = input.Efectividad;
            cntx.RoPlanDeAccion.Update(plan);

            await CurrentUnitOfWork.SaveChangesAsync();
        }

        /// <summary>
        /// Compares the node's stored value f with the new value t. With f 12 and t 8 the result is
        /// Disminuye; with f 8 and t 12 it is Aumenta. If either value is null, both lifted
        /// comparisons are false, so the result is Igual.
        /// </summary>
        private static RoRiskMapNodeTendency ComputeTendency(decimal? f, decimal? t)
        {
            if (f > t)
                return RoRiskMapNodeTendency.Disminuye;
            else if (f < t)
                return RoRiskMapNodeTendency.Aumenta;
            else
                return RoRiskMapNodeTendency.Igual;
        }

        /// <summary>
        /// Same rule for integer values; the overload is chosen from the argument types at each
        /// call.
        /// </summary>
        private static RoRiskMapNodeTendency ComputeTendency(int? f, int? t)
        {
            if (f > t)
                return RoRiskMapNodeTendency.Disminuye;
            else if (f < t)
                return RoRiskMapNodeTendency.Aumenta;
            else
                return RoRiskMapNodeTendency.Igual;
        }

        /// <summary>
        /// Takes the worst child of parentId: the highest RiesgoResidual among children that have
        /// both a residual and an evaluation. Ties go to the earliest CreationTime, so children at
        /// 15, 20 and 20 give the older 20. It stops when parentId is __root__ or when the parent
        /// already points at that child's evaluation; otherwise it saves and repeats for the
        /// grandparent.
        /// </summary>
        private async Task ComputeWorstEvaluationRecursively(ComplianceDbContext cntx, long userId, DateTime timestamp, string parentId)
        {
            // This mechanism is for opposite changes. If the worst change from the children is being removed, then it won't be the natural update selection from the instruction above
            // but a fully recursive inquire of all nodes, starting from the parent one and descending until the top.
            // We go in that way since every single risk node, including all levels of parents and grandparents will get computed, and performance is better for the most "independent on all of the directions", still, having
            // to go only "upstairs" on a few levels.

            if (!"__root__".Equals(parentId))
            {
                // Find the parent...
                var parent = await cntx.RoRiskMap.FirstOrDefaultAsync(x => x.Id == parentId);
                // A missing parent ends the walk with a user-facing error.
                if (parent is null)
                    throw new UserFriendlyException(L("RoRiskMap.Val.ParentNodeNotFound"));

                // Get the children with the worst residual risk, order by residual risk and timestamp
                var worst = await
                    cntx.RoRiskMap
                    .Include(x => x.RiskEvaluation)
                    .Where(x => x.ParentId == parent.Id && x.RiesgoResidual != null && x.RiskEvaluationId != null)
                    .OrderByDescending(x => x.RiesgoResidual)
                    .ThenBy(x => x.CreationTime)
                    .Take(1)
                    .FirstOrDefaultAsync();

                // Compare the found one with the node that is "worst" residual risk...
                if (string.IsNullOrWhiteSpace(parent.RiskEvaluationId) || parent.WorstChildEvaluationId != worst.RiskEvaluationId)
                {
                    // Find the current evaluation
                    RoRiskMapEvaluation pendingEvalPrev = await cntx.RoRiskMapEvaluation.FirstOrDefaultAsync(x => x.RiskNodeId == parent.Id && x.NextEvaluationId == null);

                    // Create the new one...
                    var pendingEvalId = $"{Guid.NewGuid()}@{parent.TenantId}";
                    // The parent gets its own evaluation row that copies every result field of the
                    // worst child's evaluation, which is why RiskEvaluation is included in the
                    // query. The row becomes the new head of the parent's chain, so that chain
                    // records each change of worst child.
                    cntx.RoRiskMapEvaluation.Add(new RoRiskMapEvaluation()
                    {
                        Id = pendingEvalId,
                        RiskNodeId = parent.Id,
                        TenantId = parent.TenantId,
                        PrevEvaluationId = pendingEvalPrev?.Id,
                        CreatedOnUtc = timestamp,
                        CreatedByUserId = userId,
                        AsignadoOUId = worst.RiskEvaluation.AsignadoOUId,
                        AsignadoUserId = worst.RiskEvaluation.AsignadoUserId,
                        NotaPlanificacionId = worst.RiskEvaluation.NotaPlanificacionId,
                        FechaInicioProgramada = worst.RiskEvaluation.FechaInicioProgramada,
                        FechaFinalProgramada = worst.RiskEvaluation.FechaFinalProgramada,
                        FechaEvaluacionUtc = worst.RiskEvaluation.FechaEvaluacionUtc,
                        EvaluadorUserId = worst.RiskEvaluation.EvaluadorUserId,
                        ComentarioEvaluacionId = worst.RiskEvaluation.ComentarioEvaluacionId,
                        Impacto = worst.RiskEvaluation.Impacto,
                        Probabilidad = worst.RiskEvaluation.Probabilidad,
                        RiesgoInherente = worst.RiskEvaluation.RiesgoInherente,
                        AjusteRiesgoResidual = worst.RiskEvaluation.AjusteRiesgoResidual,
                        RiesgoResidual = worst.RiskEvaluation.RiesgoResidual,
                        DetalleMitigacionId = worst.RiskEvaluation.DetalleMitigacionId,
                        DetalleControlesId = worst.RiskEvaluation.DetalleControlesId,
                        RiesgoPorNoSegregacion = worst.RiskEvaluation.RiesgoPorNoSegregacion,
                        DetalleRiesgoPorNoSegregacionId = worst.RiskEvaluation.DetalleRiesgoPorNoSegregacionId,
                        EstrategiaDeMitigacion = worst.RiskEvaluation.EstrategiaDeMitigacion,
                    });

                    // Update the truth about the older record
                    if (pendingEvalPrev is not null)
                    {
                        // The previous head is linked forward, so a single row remains without a
                        // NextEvaluationId.
                        pendingEvalPrev.NextEvaluationId = pendingEvalId;
                        cntx.RoRiskMapEvaluation.Update(pendingEvalPrev);
                    }

                    // Compute tendencies
                    parent.TendenciaRiesgoInherente = ComputeTendency(parent.RiesgoInherente, worst.RiesgoInherente);
                    // Tendencies compare the parent's old cached values with the worst child's.
                    // They must run before those values are overwritten below, or they would
                    // always give Igual.
                    parent.TendenciaRiesgoResidual = ComputeTendency(parent.RiesgoResidual, worst.RiesgoResidual);

                    // Update fields on the parent, used for caching results
                    parent.EstrategiaDeMitigacion = worst.EstrategiaDeMitigacion;
                    parent.RiesgoPorNoSegregacion = worst.RiesgoPorNoSegregacion;
                    parent.RiesgoResidual = worst.RiesgoResidual;
                    parent.AjusteRiesgoResidual = worst.AjusteRiesgoResidual;
                    parent.RiesgoInherente = worst.RiesgoInherente;
                    parent.Probabilidad = worst.Probabilidad;
                    parent.Impacto = worst.Impacto;
                    parent.EvaluationState = RoRiskEvaluationState.NotRunning; // If it's not already.
                    parent.RiskEvaluationId = pendingEvalId;
                    // Storing the worst child's evaluation id lets a later pass find no change and
                    // stop instead of recursing.
                    parent.WorstChildEvaluationId = worst.RiskEvaluationId;
                    cntx.RoRiskMap.Update(parent);

                    // No stops, recompute all other nodes...
                    await CurrentUnitOfWork.SaveChangesAsync(); // This is just to cache the results for this level in the recursive step.

                    // The save just above must come first: the next level's worst-child query
                    // reads RiesgoResidual from the database, so this parent's new value has to be
                    // stored before it is ranked against its siblings.
                    await ComputeWorstEvaluationRecursively(cntx, userId, timestamp, parent.ParentId);
                }
            }
        }

        /// <summary>
        /// Works like CreateControlEjecucionAsync for a risk node: it checks the node, appends a
        /// new head evaluation, adds one log row per string and marks the risk Running, leaving the
        /// save to the caller. It also rejects nodes that are not of kind Risk and nodes with
        /// evaluation disabled, using the node's own reason text as the message.
        /// </summary>
        private async Task<string> CreateRiskEvaluationAsync(
            int tenantId,
            long userId,
            string planDeAccionId,
            RoCreateRiskEvaluationEditInput input,
            params string[] systemLogs)
        {
            RoClobData notaPlanificacion = null;
            DateTime timestamp = DateTimeExtensions.Truncate(Clock.Now);
            ComplianceDbContext cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();

            // Now check if node is something valid for this operation.
            var risk = await cntx.RoRiskMap.FirstOrDefaultAsync(x => x.Id == input.RiskId);
            if (risk is null || risk.TenantId != tenantId)
            {
                throw new UserFriendlyException(L("RoRiskMap.Val.RiskNotFound"));
            }
            if (risk.Kind != RoRiskMapNodeKind.Risk)
            {
                throw new UserFriendlyException(L("RiskMS.RoRiskMap.InvalidNodeKindForEvaluation"));
            }
            if (risk.DisableEvaluation)
            {
                throw new UserFriendlyException(risk.DisableEvaluationReason);
            }

            // Create the new node if we are running here...
            if (input.NotaPlanificacion.IsPresent())
            {
                // The note gets its own id in the same GUID@tenant form as the evaluation.
                notaPlanificacion = new RoClobData
                {
                    Id = $"{Guid.NewGuid()}@{tenantId}",
                    TenantId = tenantId,
                    Data = input.NotaPlanificacion
                };
                cntx.RoClobData.Add(notaPlanificacion);
            }

            // Now search for the current one
            var prevEvaluation = await cntx.RoRiskMapEvaluation.FirstOrDefaultAsync(x => x.RiskNodeId == risk.Id && x.NextEvaluationId == null);

            // And create the relationship.
            var id = $"{Guid.NewGuid()}@{tenantId}";
            // No result fields are set here; they stay empty until RegisterRiskEvaluationAsync
            // fills them.
            cntx.RoRiskMapEvaluation.Add(new RoRiskMapEvaluation
            {
                Id = id,
                TenantId = tenantId,
                RiskNodeId = risk.Id,
                PrevEvaluationId = prevEvaluation?.Id,
                CreatedOnUtc = timestamp,
                CreatedByUserId = userId,
                InPlanDeAccionId = planDeAccionId,

                AsignadoOUId = input.AsignadoOUId,
                AsignadoUserId = input.AsignadoUserId,
                NotaPlanificacionId = notaPlanificacion?.Id,
                FechaInicioProgramada = input.FechaInicioProgramada,
                FechaFinalProgramada = input.FechaFinalProgramada,
            });

            // Link previous evaluation with the new one.
            if (prevEvaluation is not null)
            {
                prevEvaluation.NextEvaluationId = id;
                cntx.RoRiskMapEvaluation.Update(prevEvaluation);
            }

            // Save logs if any.
            if (systemLogs is not null && systemLogs.Length > 0)
            {
                foreach (var s in systemLogs)
                {
                    cntx.RoRiskMapEvaluationSystemLog.Add(new RoRiskMapEvaluationSystemLog()
                    {
                        LogData = s,
                        TenantId = tenantId,
                        EvaluationId = id,
                    });
                }
            }

            // When the process began, just update and we are done.
            risk.EvaluationState = RoRiskEvaluationState.Running;
            // While the node is Running, CreateRiskEvaluationOrGetTheCurrentOneAsync returns the
            // existing head instead of creating another one.
            cntx.RoRiskMap.Update(risk);
            return id;
        }

        /// <summary>
        /// Returns the id of the open evaluation for a risk node, or starts one when the node is
        /// NotRunning. Nodes of another kind, nodes in EnPlan and disabled nodes are rejected
        /// before any evaluation is looked up.
        /// </summary>
        public async Task<string> CreateRiskEvaluationOrGetTheCurrentOneAsync(int tenantId, long userId, RoCreateRiskEvaluationEditInput input)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            ThrowHelper.EnsureUserId(userId);
            if (input is null) throw new ArgumentNullException(nameof(input));
            ComplianceDbContext cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var user = await cntx.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == userId);
            DateTime currenTime = Clock.Now.Truncate();
            var risk = await cntx.RoRiskMap.AsNoTracking().FirstOrDefaultAsync(x => x.Id == input.RiskId);
            if (risk is null || risk.TenantId != tenantId) throw new UserFriendlyException(L("RoRiskMap.Val.RiskNotFound"));
            if (risk.Kind != RoRiskMapNodeKind.Risk) throw new UserFriendlyException(L("RiskMS.RoRiskMap.InvalidNodeKindForEvaluation"));
            if (risk.EvaluationState == RoRiskEvaluationState.EnPlan) throw new UserFriendlyException(L("RiskMS.RoRiskMap.EvaluationState.Invalid"));
            if (risk.DisableEvaluation) throw new UserFriendlyException(risk.DisableEvaluationReason);

            if (risk.EvaluationState == RoRiskEvaluationState.NotRunning)
            {
                // We are going to start evaluating this...
                input.AsignadoOUId = await GetNodeResponsibleOUIdRecursivelyAsync(cntx, risk);
                var evalId = await CreateRiskEvaluationAsync(
                    tenantId,
                    userId,
                    null,
                    input,
                    L("RoRiskMapEvaluation.SysLog.Created", user.Name, user.Surname));
                await CurrentUnitOfWork.SaveChangesAsync();
                return evalId;
            }
            else
            {
                // It's already running, search for the running one...
                var eval = await cntx.RoRiskMapEvaluation.AsNoTracking().FirstOrDefaultAsync(x =>
                    x.RiskNodeId == risk.Id &&
                    x.NextEvaluationId == null &&
                    x.FechaEvaluacionUtc == null);

                // Reached when the node is Running but its head is already evaluated, or when no
                // head exists.
                if (eval is null)
                {
                    // ERROR!!
                    throw new Abp.UI.UserFriendlyException(L("RoRiskMap.Val.EvaluationNotFound."));
                }
                else
                {
                    return eval.Id;
                }
            }
        }

        /// <summary>
        /// Walks up the risk map until a node has a ResponsibleOUId and returns that value. It
        /// returns null when it reaches a node whose parent id is __root__, or a parent id that
        /// matches no row. A leaf and its parent without an OU under a grandparent with OU 42 give
        /// 42.
        /// </summary>
        private async Task<long?> GetNodeResponsibleOUIdRecursivelyAsync(ComplianceDbContext cntx, RoRiskMap node)
        {
            if (node.ResponsibleOUId is not null)
            {
                return node.ResponsibleOUId;
            }
            else if (!"__root__".Equals(node.ParentId))
            {
                var parent = await cntx.RoRiskMap.AsNoTracking().FirstOrDefaultAsync(x => x.Id == node.ParentId);
                if (parent is not null)
                {
                    return await GetNodeResponsibleOUIdRecursivelyAsync(cntx, parent);
                }
            }
            return null;
        }

        /// <summary>
        /// Closes an open risk evaluation with its scores and may open an action plan. It then
        /// updates the node's cached results and tendencies, saves, and passes the new result to
        /// each ancestor through ComputeWorstEvaluationRecursively.
        /// </summary>
        public async Task RegisterRiskEvaluationAsync(
            int tenantId,
            long userId,
            RoRiskEvaluationEditInput input)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            ThrowHelper.EnsureUserId(userId);
            if (input is null) throw new ArgumentNullException(nameof(input));
            ComplianceDbContext cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var user = await cntx.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == userId);

            // FYI: This check should be made outside, since the ui is where the user needs to be notified about it
            var evaluation = await cntx.RoRiskMapEvaluation.FirstOrDefaultAsync(x => x.Id == input.EvaluationId);
            // The tenant is checked as well, so an evaluation id from another tenant is reported
            // as not found.
            if (evaluation is null || evaluation.TenantId != tenantId)
            {
                throw new UserFriendlyException(L("RiskMS.RoRiskEvaluation.NotFound"));
            }
            // A set FechaEvaluacionUtc means the evaluation is already closed, so registering it
            // again throws.
            if (evaluation.FechaEvaluacionUtc != null)
            {
                throw new InvalidOperationException("Cannot register risk evaluation of an already evaluated risk.");
            }

            var risk = await cntx.RoRiskMap.FirstOrDefaultAsync(x => x.Id == evaluation.RiskNodeId);

            #region Manage objects...

            // Now lets update...
            DateTime timestamp = DateTimeExtensions.Truncate(Clock.Now);
            RoClobData comentarioEvaluacion = RoClobData.CreateNew(tenantId, input.ComentarioEvaluacion);
            cntx.RoClobData.Add(comentarioEvaluacion);

            RoClobData detalleMitigacion = null;
            RoClobData detalleControles = null;
            RoClobData detalleRiesgoPorNoSegregacion = null;
            // The three detail texts are optional; when one is absent, its id on the evaluation is
            // set to null below, clearing any earlier value.
            if (input.DetalleMitigacion.IsPresent())
            {
                detalleMitigacion = RoClobData.CreateNew(tenantId, input.DetalleMitigacion);
                cntx.RoClobData.Add(detalleMitigacion);
            }
            if (input.DetalleControles.IsPresent())
            {
                detalleControles = RoClobData.CreateNew(tenantId, input.DetalleControles);
                cntx.RoClobData.Add(detalleControles);
            }
            if (input.DetalleRiesgoPorNoSegregacion.IsPresent())
            {
                detalleRiesgoPorNoSegregacion = RoClobData.CreateNew(tenantId, input.DetalleRiesgoPorNoSegregacion);
                cntx.RoClobData.Add(detalleRiesgoPorNoSegregacion);
            }

            #endregion

            #region Update main objects...

            // By default, we reset to no longer "In Plan"
            risk.EvaluationState = RoRiskEvaluationState.NotRunning;
            if (input.PlanDeAccion is not null)
            {
                // InputEntityId points back at this evaluation, so step 2 can copy its risk,
                // assignees and due date into the follow-up evaluation.
                var plan = new RoPlanDeAccion()
                {
                    Id = $"{Guid.NewGuid()}@{tenantId}",
                    TenantId = tenantId,
                    TargetType = RoPlanDeAccionTargetType.RiskMapEvaluation,
                    InputEntityId = evaluation.Id,

                    Title = input.PlanDeAccion.Title,
                    Details = input.PlanDeAccion.Details,
                    ResponsibleOUId = input.PlanDeAccion.ResponsibleOUId,
                    ResponsibleUserId = input.PlanDeAccion.ResponsibleUserId,
                    EstimatedCompletionDate = input.PlanDeAccion.EstimatedCompletionDate,

                    CurrentStep = 1,
                };
                cntx.RoPlanDeAccion.Add(plan);
                cntx.RoPlanDeAccionSystemLog.Add(
                    new RoPlanDeAccionSystemLog()
                    {
                        LogData = L("RoPlanDeAccion.SysLog.Created", L("RoRiskMapEvaluation"), user.Name, user.Surname),
                        TenantId = tenantId,
                        PlanDeAccionId = plan.Id
                    });

                // Link states
                evaluation.OutPlanDeAccionId = plan.Id;
                cntx.RoRiskMapEvaluationSystemLog.Add(new RoRiskMapEvaluationSystemLog()
                {
                    LogData = L("RoPlanDeAccion.SysLog.Launched"),
                    TenantId = tenantId,
                    EvaluationId = evaluation.Id,
                });

                // EnPlan makes CreateRiskEvaluationOrGetTheCurrentOneAsync reject the node until
                // step 2 of the plan starts the next evaluation.
                risk.EvaluationState = RoRiskEvaluationState.EnPlan;
            }

            evaluation.ComentarioEvaluacionId = comentarioEvaluacion.Id;
            evaluation.DetalleMitigacionId = detalleMitigacion?.Id;
            evaluation.DetalleControlesId = detalleControles?.Id;
            evaluation.RiesgoPorNoSegregacion = input.RiesgoPorNoSegregacion;
            evaluation.DetalleRiesgoPorNoSegregacionId = detalleRiesgoPorNoSegregacion?.Id;
            evaluation.EstrategiaDeMitigacion = input.EstrategiaDeMitigacion;
            evaluation.Impacto = input.Impacto;
            evaluation.Probabilidad = input.Probabilidad;
            evaluation.AjusteRiesgoResidual = input.AjusteRiesgoResidual;
            // The inherent risk is impact times probability, so Impacto 4 and Probabilidad 5 give
            // 20.
            evaluation.RiesgoInherente = input.Impacto * input.Probabilidad;
            // The adjustment is a percentage reduction: 20 with an adjustment of 25 gives 20 -
            // 20*25/100 = 15. An adjustment of 0 copies the inherent value unchanged.
            if (input.AjusteRiesgoResidual == 0)
            {
                evaluation.RiesgoResidual = Convert.ToDecimal(evaluation.RiesgoInherente);
            }
            else
            {
                evaluation.RiesgoResidual = evaluation.RiesgoInherente - (evaluation.RiesgoInherente * evaluation.AjusteRiesgoResidual) / 100m;
            }
            evaluation.FechaEvaluacionUtc = timestamp;
            evaluation.EvaluadorUserId = userId;
            cntx.RoRiskMapEvaluation.Update(evaluation);
            cntx.RoRiskMapEvaluationSystemLog.Add(
                new RoRiskMapEvaluationSystemLog()
                {
                    LogData = L("RoRiskMapEvaluation.SysLog.Completed", user.Name, user.Surname),
                    TenantId = tenantId,
                    EvaluationId = evaluation.Id
                });

            // Update the node...
            risk.TendenciaRiesgoInherente = ComputeTendency(risk.RiesgoInherente, evaluation.RiesgoInherente);
            // Both tendencies use the node's previous values, so they must be computed before
            // those values are replaced below.
            risk.TendenciaRiesgoResidual = ComputeTendency(risk.RiesgoResidual, evaluation.RiesgoResidual);
            risk.EstrategiaDeMitigacion = evaluation.EstrategiaDeMitigacion;
            risk.RiesgoPorNoSegregacion = evaluation.RiesgoPorNoSegregacion;
            risk.RiesgoResidual = evaluation.RiesgoResidual;
            risk.AjusteRiesgoResidual = evaluation.AjusteRiesgoResidual;
            risk.RiesgoInherente = evaluation.RiesgoInherente;
            risk.Probabilidad = evaluation.Probabilidad;
            risk.Impacto = evaluation.Impacto;
            risk.RiskEvaluationId = evaluation.Id;
            // A node evaluated directly has no worst child. Clearing the id makes its own
            // evaluation the source of its cached values.
            risk.WorstChildEvaluationId = null;
            cntx.RoRiskMap.Update(risk);

            #endregion

            // No stops, recompute all other nodes...
            await CurrentUnitOfWork.SaveChangesAsync(); // This is just to cache the results for this level in the recursive step.

            // Propagation starts at this node's parent. The save just above must come first,
            // because the parent's worst-child query reads the new residual from the database.
            await ComputeWorstEvaluationRecursively(cntx, userId, timestamp, risk.ParentId);
        }
    }
}
