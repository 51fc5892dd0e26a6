/*
 * Runs as a tenant-side background job that flags a set of alert origin operations as unusual,
 * recording who flagged each one, when, and the given opinion. ProcessArguments must run first: it
 * validates the job arguments and fills the tenant, execution, user, opinion and id fields that
 * ExecuteAsync then reads. For each origin operation not yet flagged, the job handles the linked
 * operation of the matching kind: it clears that operation's accumulator references, sets its skip
 * flag, and recomputes each referenced accumulator through that kind's service. All database work
 * shares one unit of work and one context. The outcome is written to the execution status and sent
 * to the requesting user as a notification.
 */
using Abp.Dependency;
using Abp.EntityFrameworkCore.Uow;
using Abp.Logging;
using Abp.Notifications;
using System.Linq;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.Notifications.Dto;
using Abp.MultiTenancy;
using Abp.Timing;
using Abp.UI;
using Castle.Core.Logging;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.SosModule.Alyc;
using Peltafen.Compliance.SosModule.Banking;
using Peltafen.Compliance.SosModule.Concesionarios;
using Peltafen.Compliance.SosModule.Cva;
using Peltafen.Compliance.SosModule.Psp;
using Peltafen.Compliance.SosModule.Sgr;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Alerts;

/// <summary>
/// Background job to set Operation as unusual.
/// </summary>
[MultiTenancySide(MultiTenancySides.Tenant)]
public class MarkAlertAsUnusualJob : AgentAsyncBackgroundJobBase<JobArgs>, ITransientDependency
{
    /// <summary>
    /// Task name used as the prefix of every log line this job writes.
    /// </summary>
    public const string TaskName = "Sos.MarkAlertAsUnusualJob";
    /// <summary>
    /// Name of the entry in args.Args whose value becomes the unusual reason; the entry must be
    /// present and not blank.
    /// </summary>
    public const string OpinionArgName = "Opinion";
    /// <summary>
    /// Name of the entry in args.Args that holds a comma-separated list of origin operation ids,
    /// for example "12,34".
    /// </summary>
    public const string OriginOperationIdsArgName = "OriginOperationIds";

    /// <summary>
    /// One accumulator service per operation kind. Each is called only for operations of its own
    /// kind, to recompute the accumulators that operation was registered in.
    /// </summary>
    private readonly AlycAcumulatorService _alycAcumulatorService;
    private readonly BankingAcumulatorService _bankingAcumulatorService;
    private readonly ConcesionariosAcumulatorService _concesionariosAcumulatorService;
    private readonly CvaAcumulatorService _cvaAcumulatorService;
    private readonly PspAcumulatorService _pspAcumulatorService;
    private readonly SgrAcumulatorService _sgrAcumulatorService;

    /// <summary>
    /// Set by ProcessArguments and read by the processing loop; the opinion becomes IsUnusualReason
    /// and the ids select the SosAlertOriginOperation rows.
    /// </summary>
    private string _opinion;
    private long[] _originIdentifierIds;

    public MarkAlertAsUnusualJob(
        AlycAcumulatorService alycAcumulatorService,
        BankingAcumulatorService bankingAcumulatorService,
        ConcesionariosAcumulatorService concesionariosAcumulatorService,
        CvaAcumulatorService cvaAcumulatorService,
        PspAcumulatorService pspAcumulatorService,
        SgrAcumulatorService sgrAcumulatorService)
    {
        // L() lookups in this job read from the Sos source, while LS calls name their source
        // explicitly.
        LocalizationSourceName = "Sos";

        _alycAcumulatorService = alycAcumulatorService;
        _bankingAcumulatorService = bankingAcumulatorService;
        _concesionariosAcumulatorService = concesionariosAcumulatorService;
        _cvaAcumulatorService = cvaAcumulatorService;
        _pspAcumulatorService = pspAcumulatorService;
        _sgrAcumulatorService = sgrAcumulatorService;
    }

    public override async Task ExecuteAsync(JobArgs args)
    {
        // This check sits outside the try, so a null args goes straight to the caller with no
        // status update or notification.
        if (args == null)
        {
            throw new ArgumentNullException("args");
        }


        Stopwatch sw = Stopwatch.StartNew();

        try
        {
            // Arguments are parsed before the status changes so the tenant and execution id are
            // known; a validation failure lands in the ArgumentException handler below.
            ProcessArguments(args);
            await StatusService.SetExecutionExecutingAsync(_tenantId, _executionId);

            // The unit of work, tenant scope, context and session are nested so every query and
            // save below runs for the job's tenant as the requesting user. If anything throws
            // before uow.Complete, the unit of work is disposed without completing and its saves
            // are not committed.
            using (var uow = UnitOfWorkManager.Begin())
            {
                using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                {
                    using(var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                    {
                        using(cntx.AbpSession.Use(_tenantId, _userIdentifier.UserId))
                        {
                            // The Contains filter returns each matching row once, so ids repeated
                            // in the argument add nothing, and ids with no row are skipped without
                            // error.
                            var operationIds = cntx.SosAlertOriginOperation.Where(x => _originIdentifierIds.Contains(x.Id)).ToList();

                            for(int i = 0; i < operationIds.Count; i++)
                            {
                                var oo = operationIds[i];

                                // Rows already flagged are left alone, so running the job again
                                // over the same ids does not recompute their accumulators a second
                                // time.
                                if (!oo.IsUnusual)
                                {
                                    // OperationKind picks which operation table and accumulator
                                    // service apply. The six checks compare against distinct
                                    // strings, so at most one branch runs per row. A kind matching
                                    // none of them, or an operation that is not found, still gets
                                    // its origin row flagged below.
                                    if ("AlycOperacion".Equals(oo.OperationKind))
                                    {
                                        var op = cntx.SosAlycOperacion.FirstOrDefault(x => x.Id == oo.OperationId);
                                        if (op != null)
                                        {
                                            // The accumulator references are read before
                                            // AcumulatorInfo is cleared two lines down; reversing
                                            // that order would lose the list of accumulators to
                                            // recompute.
                                            var acumuladores = op.AcumulatorInfo.DeserializeFromJson(new SosAcumulatorRefCollection());
                                            op.SkipBusinessRules0 = true;
                                            op.AcumulatorInfo = null;
                                            cntx.SosAlycOperacion.Update(op);
                                            // Saving before the loop pushes the skip flag and the
                                            // cleared references to the database inside this unit
                                            // of work before any accumulator is recomputed.
                                            cntx.SaveChanges();

                                            // Each referenced accumulator is recomputed one at a
                                            // time, awaited in order, under this job's tenant id.
                                            foreach(var acum in acumuladores)
                                            {
                                                await _alycAcumulatorService.RecomputeRegisteredAcumulatorAsync(_tenantId, acum.AcumulatorId);
                                            }
                                        }
                                    }

                                    // Same steps as the Alyc branch, against SosBankingOperacion
                                    // and the banking service.
                                    if ("BankingOperacion".Equals(oo.OperationKind))
                                    {
                                        var op = cntx.SosBankingOperacion.FirstOrDefault(x => x.Id == oo.OperationId);
                                        if (op != null)
                                        {
                                            var acumuladores = op.AcumulatorInfo.DeserializeFromJson(new SosAcumulatorRefCollection());
                                            op.SkipBusinessRules0 = true;
                                            op.AcumulatorInfo = null;
                                            cntx.SosBankingOperacion.Update(op);
                                            cntx.SaveChanges();

                                            foreach (var acum in acumuladores)
                                            {
                                                await _bankingAcumulatorService.RecomputeRegisteredAcumulatorAsync(_tenantId, acum.AcumulatorId);
                                            }
                                        }
                                    }

                                    // Same steps again, against SosConcesionariosOperacion and its
                                    // service.
                                    if ("ConcesionariosOperacion".Equals(oo.OperationKind))
                                    {
                                        var op = cntx.SosConcesionariosOperacion.FirstOrDefault(x => x.Id == oo.OperationId);
                                        if (op != null)
                                        {
                                            var acumuladores = op.AcumulatorInfo.DeserializeFromJson(new SosAcumulatorRefCollection());
                                            op.SkipBusinessRules0 = true;
                                            op.AcumulatorInfo = null;
                                            cntx.SosConcesionariosOperacion.Update(op);
                                            cntx.SaveChanges();

                                            foreach (var acum in acumuladores)
                                            {
                                                await _concesionariosAcumulatorService.RecomputeRegisteredAcumulatorAsync(_tenantId, acum.AcumulatorId);
                                            }
                                        }
                                    }

                                    // Same steps again, against SosCvaOperacion and its service.
                                    if ("CvaOperacion".Equals(oo.OperationKind))
                                    {
                                        var op = cntx.SosCvaOperacion.FirstOrDefault(x => x.Id == oo.OperationId);
                                        if (op != null)
                                        {
                                            var acumuladores = op.AcumulatorInfo.DeserializeFromJson(new SosAcumulatorRefCollection());
                                            op.SkipBusinessRules0 = true;
                                            op.AcumulatorInfo = null;
                                            cntx.SosCvaOperacion.Update(op);
                                            cntx.SaveChanges();

                                            foreach (var acum in acumuladores)
                                            {
                                                await _cvaAcumulatorService.RecomputeRegisteredAcumulatorAsync(_tenantId, acum.AcumulatorId);
                                            }
                                        }
                                    }

                                    // Same steps again, against SosPspOperacion and its service.
                                    if ("PspOperacion".Equals(oo.OperationKind))
                                    {
                                        var op = cntx.SosPspOperacion.FirstOrDefault(x => x.Id == oo.OperationId);
                                        if (op != null)
                                        {
                                            var acumuladores = op.AcumulatorInfo.DeserializeFromJson(new SosAcumulatorRefCollection());
                                            op.SkipBusinessRules0 = true;
                                            op.AcumulatorInfo = null;
                                            cntx.SosPspOperacion.Update(op);
                                            cntx.SaveChanges();

                                            foreach (var acum in acumuladores)
                                            {
                                                await _pspAcumulatorService.RecomputeRegisteredAcumulatorAsync(_tenantId, acum.AcumulatorId);
                                            }
                                        }
                                    }

                                    // Same steps again, against SosSgrOperacion and its service.
                                    if ("SgrOperacion".Equals(oo.OperationKind))
                                    {
                                        var op = cntx.SosSgrOperacion.FirstOrDefault(x => x.Id == oo.OperationId);
                                        if (op != null)
                                        {
                                            var acumuladores = op.AcumulatorInfo.DeserializeFromJson(new SosAcumulatorRefCollection());
                                            op.SkipBusinessRules0 = true;
                                            op.AcumulatorInfo = null;
                                            cntx.SosSgrOperacion.Update(op);
                                            cntx.SaveChanges();

                                            foreach (var acum in acumuladores)
                                            {
                                                await _sgrAcumulatorService.RecomputeRegisteredAcumulatorAsync(_tenantId, acum.AcumulatorId);
                                            }
                                        }
                                    }

                                    // The origin row is flagged after its operation branch,
                                    // recording the time, the requesting user and the opinion.
                                    // Each row is saved on its own, inside the same unit of work.
                                    oo.IsUnusual = true;
                                    oo.IsUnusualTime = Clock.Now.Truncate();
                                    oo.IsUnusualUserId = _userIdentifier.UserId;
                                    oo.IsUnusualReason = _opinion;
                                    cntx.SosAlertOriginOperation.Update(oo);
                                    cntx.SaveChanges();
                                }
                            }

                            // Complete is reached only after every row is handled, so all flagged
                            // rows and operation changes commit together or not at all.
                            uow.Complete();
                        }
                    }
                }
            }

            // Success is recorded only after the unit of work has been disposed.
            await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Success);
        }
        catch (PeltafenComplianceException wsex)
        {
            // The exception's message is passed both to the execution status and to the user's
            // notification.
            TaskLogger($"{TaskName} failed with PeltafenComplianceException", wsex, LogSeverity.Error);

            await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, wsex.Message);
            await DispatchNotificationAsync(_tenant, new WorkerNotificationData
            {
                NotificationName = "Notification.BackgroundJob",
                Message = wsex.Message,
                TenantId = _tenantId,
                UserIds = new long[] { _userIdentifier.UserId },
                Severity = NotificationSeverity.Error
            });
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged as a warning and reported with the Cancelled state and a Warn
            // notification.
            TaskLogger($"{TaskName} cancelled as user requested", LogSeverity.Warn);

            await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Cancelled);

            var message = string.Format("{0}: {1}", L("CaptureBackgroundJob.FriendlyName"), LS("Globals", "Msg.BackgroundJobCancelled"));

            await DispatchNotificationAsync(_tenant, new WorkerNotificationData
            {
                NotificationName = "Notification.BackgroundJob",
                Message = message,
                TenantId = _tenantId,
                UserIds = new long[] { _userIdentifier.UserId },
                Severity = NotificationSeverity.Warn
            });
        }
        catch (ArgumentException ane)
        {
            // Reached mainly by validation failures in ProcessArguments. When it fails early,
            // fields such as the execution id may not be set yet. The status update is therefore
            // guarded, and its failure is only logged, so the notification still goes out.
            TaskLogger($"{TaskName} failed with ArgumentException", ane, LogSeverity.Error);

            try
            {
                await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, ane.Message);
            }
            catch(Exception exi)
            {
                TaskLogger($"{TaskName} failed to register state", exi, LogSeverity.Error);
            }

            // The user gets a generic localized message, while the argument text stays in the log
            // and the status.
            var message = LS("Globals", "Msg.BackgroundJobFailedWithArgumentException");

            await DispatchNotificationAsync(_tenant, new WorkerNotificationData
            {
                NotificationName = "Notification.BackgroundJob",
                Message = message,
                TenantId = _tenantId,
                UserIds = new long[] { _userIdentifier.UserId },
                Severity = NotificationSeverity.Error
            });
        }
        catch (Exception ex)
        {
            // Any other failure ends here, including a non-numeric id in the list, which
            // Convert.ToInt64 rejects with a FormatException.
            TaskLogger($"{TaskName} failed", ex, LogSeverity.Error);

            try
            {
                await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, ex.Message);
            }
            catch (Exception exh)
            {
                TaskLogger($"{TaskName} failed to register state", exh, LogSeverity.Error);
            }

            // The notification uses a fixed localized message at Fatal severity; the exception
            // text goes only to the log and the status.
            await DispatchNotificationAsync(_tenant, new WorkerNotificationData
            {
                NotificationName = "Notification.BackgroundJob",
                Message = L("CaptureBackgroundJob.Msg.Failed"),
                TenantId = _tenantId,
                UserIds = new long[] { _userIdentifier.UserId },
                Severity = NotificationSeverity.Fatal
            });
        }
        finally
        {
            sw.Stop();
            // The elapsed parts are printed without zero padding, so 65.5 seconds logs as
            // 0.0:1:5.500.
            TaskLogger($"Process completed: {sw.Elapsed.Days}.{sw.Elapsed.Hours}:{sw.Elapsed.Minutes}:{sw.Elapsed.Seconds}.{sw.Elapsed.Milliseconds}", LogSeverity.Info);
        }
    }

    /// <summary>
    /// Validates the job arguments in order and copies them into the fields that ExecuteAsync uses.
    /// It throws ArgumentException on the first missing value, so fields checked later stay unset
    /// when an earlier check fails.
    /// </summary>
    private void ProcessArguments(JobArgs args)
    {
        if (args.TenantId <= 0)
        {
            throw new ArgumentException("Missing args.TenantId!");
        }
        _tenantId = args.TenantId;
        // The tenant is resolved here so the failure handlers can address their notifications.
        _tenant = GetTenant(_tenantId);

        if (string.IsNullOrWhiteSpace(args.ExecutionId))
        {
            throw new ArgumentException("Missing args.ExecutionId!");
        }
        _executionId = args.ExecutionId;

        if (args.User == null)
        {
            throw new ArgumentException("Missing args.User!");
        }

        _userIdentifier = args.User;

        // args.Args is searched by name; if the same name appears twice, FirstOrDefault keeps the
        // first entry.
        var opAr = args.Args.FirstOrDefault(x => x.Name == OpinionArgName);
        if (opAr == null || string.IsNullOrWhiteSpace(opAr.Value))
        {
            throw new ArgumentException($"Missing or invalid argument: {OpinionArgName}");
        }
        _opinion = opAr.Value;

        opAr = args.Args.FirstOrDefault(x => x.Name == OriginOperationIdsArgName);
        if (opAr == null || string.IsNullOrWhiteSpace(opAr.Value))
        {
            throw new ArgumentException($"Missing or invalid argument: {OriginOperationIdsArgName}");
        }
        // Empty entries are dropped, so "12,,34," yields 12 and 34. Spaces around a number pass
        // the integer parse, but any other text, or a value beyond the long range, throws an
        // exception that the general handler catches.
        var soIds = opAr.Value.Split(',', StringSplitOptions.RemoveEmptyEntries);
        _originIdentifierIds = soIds.Select(x => Convert.ToInt64(x)).ToArray();

        // The log header is written only after every argument has been accepted.
        WriteLogHeader(args, _executionId, TaskName, L("MarkAlertAsUnusualJob.FriendlyName"), L("MarkAlertAsUnusualJob.Description"));
    }
}
