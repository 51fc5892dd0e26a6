/*
 * Reacts to a completed API capture import by launching a background rules job for one control
 * record. HandleEvent opens its own unit of work scoped to the event's tenant. It picks a branch
 * by comparing the event's repository name with six capture repository constants. In the matching
 * branch it loads the SosCaptureBusinessRulesProcessControl row whose identifier, execution and
 * tenant match the event, creates a status execution, rewrites the row to point at that execution
 * and saves it. Only then does it enqueue OperationCapturedThroughApiAsyncBackgroundJob with the
 * business line name and the row's Id, so that row is the state shared between the event and the
 * job.
 */
using Abp.BackgroundJobs;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.Events.Bus;
using Abp.Events.Bus.Handlers;
using Abp.Localization;
using Abp.Logging;
using Abp.MultiTenancy;
using Abp.Notifications;
using Abp.Runtime.Session;
using Abp.Threading.BackgroundWorkers;
using Abp.Timing;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Timers;
using System.Transactions;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.Auditing;
using Peltafen.Compliance.Data.Capture;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Notifications;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Universal;
using Abp;

namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// Handles the event raised when an API data capture import finishes, and starts the rules run
    /// for the business line named by the repository. Each branch matches one capture repository
    /// and differs only in the SosBusiness value passed to the job.
    /// </summary>
    public class OperationCapturedThroughApiEventHandler : AgentJobLauncherBase, IEventHandler<ApiDataCaptureImportCompletedEventData>, ITransientDependency
    {
        /// <summary>
        /// Setting LocalizationSourceName to "Sos" is what the single-argument L calls in
        /// HandleEvent rely on to resolve keys such as SosOperationCapturedThroughApi.FriendlyName.
        /// The "Sos" source is the one SosApplicationModule registers from its embedded
        /// localization XML.
        /// </summary>
        public OperationCapturedThroughApiEventHandler()
        {
            LocalizationSourceName = "Sos";
        }

        /// <summary>
        /// Events whose repository name matches none of the branches do nothing, though the unit of
        /// work is still completed.
        /// </summary>
        public void HandleEvent(ApiDataCaptureImportCompletedEventData eventData)
        {
            // The check runs before any unit of work is begun, so a null event throws without
            // opening a transaction or changing the tenant filter.
            if (eventData == null)
            {
                throw new ArgumentNullException(nameof(eventData));
            }

            // RequiresNew keeps the control-record update in its own transaction, so it commits or
            // rolls back apart from whatever unit of work raised the event.
            using (
                var uow = UnitOfWorkManager.Begin(TransactionScopeOption.RequiresNew)
            )
            {
                // The tenant filter is set from the event rather than the session, because the
                // handler may run with no tenant in the current session.
                using (
                    var tenancy = UnitOfWorkManager.Current.SetTenantId(
                        eventData.TenantId
                    )
                )
                {
                    // The context comes from the RequiresNew unit of work begun above, so each
                    // SaveChanges below writes inside that separate transaction. The finally block
                    // that calls Complete sits inside this using block, so Complete runs before
                    // the context is disposed. Each repository constant calls Equals with the
                    // event's name as its argument, so a null RepositoryName is never dereferenced
                    // and simply matches no branch. An unmatched name falls through to the finally
                    // block with nothing written.
                    using (
                        var dbContex = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>()
                    )
                    {
                        // The finally block completes the unit of work on every path, including
                        // the early returns when no control record exists. If an exception is
                        // thrown partway through, the changes already saved are still committed.
                        try
                        {
                            // Repositories are matched by comparing RepositoryName with the
                            // SosSystemRepositoryNames constants.
                            if (SosSystemRepositoryNames.AlycOperacionCaptureOnly
                                .Equals(
                                    eventData.RepositoryName
                                )
                            )
                            {
                                // The control record is found by the identifier carried in
                                // eventData.Data together with the import's execution and tenant.
                                // If no record matches, the event is ignored and no execution is
                                // created.
                                var control = dbContex.SosCaptureBusinessRulesProcessControl.FirstOrDefault(
                                    x =>
                                        x.BusinessRulesIdentifier
                                        == eventData.Data
                                        && x.ExecutionId == eventData.ExecutionId
                                        && x.TenantId == eventData.TenantId
                                );
                                // FirstOrDefault has no ordering, so if two records share the same
                                // identifier, execution and tenant, the query does not fix which
                                // one is claimed. The other one keeps its old values and could be
                                // matched by a later identical event.
                                if (control == null)
                                {
                                    // Nothing has been saved on this path, so the Complete call in
                                    // the finally block commits an empty unit of work and no Alyc
                                    // job is queued.
                                    return;
                                }

                                // TenantId and UserId are read with .Value, so an event that
                                // reaches this point without either one throws
                                // InvalidOperationException.
                                var executionId = StatusService.CreateExecution(
                                    eventData.TenantId.Value,
                                    eventData.UserId.Value,
                                    "Sos.OperationCapturedThroughApi",
                                    L(
                                        $"SosOperationCapturedThroughApi.FriendlyName"
                                    )
                                );

                                // executionId is the id just returned by CreateExecution and is
                                // separate from eventData.ExecutionId, which only served to find
                                // the control record. The log line prints the new id, so log
                                // entries follow the job's execution rather than the import's.
                                Logger.Info(
                                    $"Sos.OperationCapturedThroughApi - HandleEvent - Starting - TenantId = {eventData.TenantId} - ExecutionId = {executionId}"
                                );

                                // Pointing the control record at the new execution and changing
                                // its identifier means a repeat of the same event no longer finds
                                // it in the lookup above. This gives each control record at most
                                // one queued job.
                                control.ExecutionId = executionId;
                                // Worked example: an event with Data X and ExecutionId E1 finds
                                // the record holding identifier X and execution E1. After these
                                // two assignments the record holds identifier
                                // Sos.OperationCapturedThroughApi:0 and execution E2, the id from
                                // CreateExecution. A second delivery of the same event with X and
                                // E1 then matches nothing and returns.
                                control.BusinessRulesIdentifier =
                                    "Sos.OperationCapturedThroughApi:0";
                                // The record is already tracked from the FirstOrDefault query, and
                                // Update sets its state to Modified. SaveChanges therefore writes
                                // every mapped column of the row, not only ExecutionId and
                                // BusinessRulesIdentifier.
                                dbContex.SosCaptureBusinessRulesProcessControl.Update(control);
                                // The save happens before the job is queued, so the job always
                                // reads the updated control record. If queuing then fails, the
                                // record has already been claimed.
                                dbContex.SaveChanges();

                                // The job receives the new executionId rather than the import's,
                                // and a user identity rebuilt from the event's tenant and user
                                // ids. Args carries two named values. SosBusiness is
                                // Enum.GetName(SosBusinesses.Alyc), which yields the member name
                                // "Alyc". BusinessRulesProcessControlId is the Id of the record
                                // just saved.
                                EnqueueJob<
                                    OperationCapturedThroughApiAsyncBackgroundJob,
                                    JobArgs
                                >(
                                    new JobArgs
                                    {
                                        TenantId = eventData.TenantId.Value,
                                        ExecutionId = executionId,
                                        User = new
                                            UserIdentifier(
                                                    eventData.TenantId.Value,
                                                    eventData.UserId.Value
                                                )
                                            as UserIdentifier,
                                        Args = new JobArgCollection
                                        {
                                            new JobArg
                                            {
                                                // The job tells business lines apart by the enum
                                                // name as a string, so renaming a SosBusinesses
                                                // member changes the value the job receives.
                                                Name = "SosBusiness",
                                                Value = Enum.GetName(SosBusinesses.Alyc)
                                            },
                                            new JobArg
                                            {
                                                Name = "BusinessRulesProcessControlId",
                                                Value = control.Id
                                            }
                                        }
                                    }
                                );
                            }
                            else if (SosSystemRepositoryNames.BankingOperacionCaptureOnly
                                .Equals(
                                    eventData.RepositoryName
                                )
                            )
                            {
                                // The lookup is the same as in the other branches: a missing
                                // control record means the event is skipped.
                                var control = dbContex.SosCaptureBusinessRulesProcessControl.FirstOrDefault(
                                    x =>
                                        x.BusinessRulesIdentifier
                                        == eventData.Data
                                        && x.ExecutionId == eventData.ExecutionId
                                        && x.TenantId == eventData.TenantId
                                );
                                // The lookup includes ExecutionId as well as the identifier, so a
                                // record whose identifier equals eventData.Data but which is tied
                                // to another execution is not picked up for this event.
                                if (control == null)
                                {
                                    return;
                                }

                                // The job name "Sos.OperationCapturedThroughApi" and the
                                // FriendlyName key are the same in all six branches. Within this
                                // handler, the business line reaches the job only through the
                                // SosBusiness argument, not through the execution itself.
                                var executionId = StatusService.CreateExecution(
                                    eventData.TenantId.Value,
                                    eventData.UserId.Value,
                                    "Sos.OperationCapturedThroughApi",
                                    L(
                                        $"SosOperationCapturedThroughApi.FriendlyName"
                                    )
                                );

                                // The log text names no business line, so Banking and Alyc runs
                                // for the same tenant look alike in the log apart from their
                                // execution ids.
                                Logger.Info(
                                    $"Sos.OperationCapturedThroughApi - HandleEvent - Starting - TenantId = {eventData.TenantId} - ExecutionId = {executionId}"
                                );

                                // ExecutionId is overwritten with the new execution, so after the
                                // save this row no longer holds the execution id of the import
                                // that matched it.
                                control.ExecutionId = executionId;
                                control.BusinessRulesIdentifier =
                                    "Sos.OperationCapturedThroughApi:0";
                                dbContex.SosCaptureBusinessRulesProcessControl.Update(control);
                                // If SaveChanges throws, the exception leaves HandleEvent before
                                // the job is queued, once the finally block has called Complete.
                                // CreateExecution has already been called at that point.
                                dbContex.SaveChanges();

                                // This branch builds the arguments in a local variable, but the
                                // job receives the same fields as in the other branches.
                                var job = new JobArgs
                                {
                                    TenantId = eventData.TenantId.Value,
                                    ExecutionId = executionId,
                                    User = new
                                        UserIdentifier(
                                                eventData.TenantId.Value,
                                                eventData.UserId.Value
                                            )
                                        as UserIdentifier,
                                    Args = new JobArgCollection
                                    {
                                        new JobArg
                                        {
                                            // Enum.GetName(SosBusinesses.Banking) returns the
                                            // member name, so the job gets the string "Banking".
                                            // This is the only argument value that differs from
                                            // the Alyc branch.
                                            Name = "SosBusiness",
                                            Value = Enum.GetName(SosBusinesses.Banking)
                                        },
                                        new JobArg
                                        {
                                            Name = "BusinessRulesProcessControlId",
                                            Value = control.Id
                                        }
                                    }
                                };
                                EnqueueJob<
                                    OperationCapturedThroughApiAsyncBackgroundJob,
                                    JobArgs
                                >(job);
                            }
                            else if (SosSystemRepositoryNames.ConcesionariosOperacionCaptureOnly
                                .Equals(
                                    eventData.RepositoryName
                                )
                            )
                            {
                                // The lookup is the same as in the other branches: a missing
                                // control record means the event is skipped.
                                var control = dbContex.SosCaptureBusinessRulesProcessControl.FirstOrDefault(
                                    x =>
                                        x.BusinessRulesIdentifier
                                        == eventData.Data
                                        && x.ExecutionId == eventData.ExecutionId
                                        && x.TenantId == eventData.TenantId
                                );
                                // This branch runs only when the name matched neither the Alyc nor
                                // the Banking constant. The repository checks form an else-if
                                // chain, and the first constant that equals the name wins.
                                if (control == null)
                                {
                                    return;
                                }

                                // CreateExecution is called only after the record has been found,
                                // so an event with no matching record leaves no Concesionarios
                                // execution behind.
                                var executionId = StatusService.CreateExecution(
                                    eventData.TenantId.Value,
                                    eventData.UserId.Value,
                                    "Sos.OperationCapturedThroughApi",
                                    L(
                                        $"SosOperationCapturedThroughApi.FriendlyName"
                                    )
                                );

                                Logger.Info(
                                    $"Sos.OperationCapturedThroughApi - HandleEvent - Starting - TenantId = {eventData.TenantId} - ExecutionId = {executionId}"
                                );

                                control.ExecutionId = executionId;
                                // The two rewritten values are the same in every branch and carry
                                // no business line. After the claim, the Concesionarios line is
                                // recorded only in the job's SosBusiness argument.
                                control.BusinessRulesIdentifier =
                                    "Sos.OperationCapturedThroughApi:0";
                                dbContex.SosCaptureBusinessRulesProcessControl.Update(control);
                                dbContex.SaveChanges();

                                EnqueueJob<
                                    OperationCapturedThroughApiAsyncBackgroundJob,
                                    JobArgs
                                >(
                                    new JobArgs
                                    {
                                        TenantId = eventData.TenantId.Value,
                                        ExecutionId = executionId,
                                        User = new
                                            UserIdentifier(
                                                    eventData.TenantId.Value,
                                                    eventData.UserId.Value
                                                )
                                            as UserIdentifier,
                                        Args = new JobArgCollection
                                        {
                                            new JobArg
                                            {
                                                // Enum.GetName(SosBusinesses.Concesionarios) yields
                                                // "Concesionarios", the string the job receives as
                                                // SosBusiness.
                                                Name = "SosBusiness",
                                                Value =
                                                    Enum.GetName(
                                                        SosBusinesses.Concesionarios
                                                    )
                                            },
                                            new JobArg
                                            {
                                                Name = "BusinessRulesProcessControlId",
                                                Value = control.Id
                                            }
                                        }
                                    }
                                );
                            }
                            else if (SosSystemRepositoryNames.PspOperacionCaptureOnly
                                .Equals(
                                    eventData.RepositoryName
                                )
                            )
                            {
                                // The lookup is the same as in the other branches: a missing
                                // control record means the event is skipped.
                                var control = dbContex.SosCaptureBusinessRulesProcessControl.FirstOrDefault(
                                    x =>
                                        x.BusinessRulesIdentifier
                                        == eventData.Data
                                        && x.ExecutionId == eventData.ExecutionId
                                        && x.TenantId == eventData.TenantId
                                );
                                // The explicit TenantId comparison keeps the lookup to the event's
                                // tenant, whatever filter settings the unit of work applies.
                                if (control == null)
                                {
                                    return;
                                }

                                // Both eventData.TenantId.Value and eventData.UserId.Value are
                                // read here, before any write. A Psp event missing either id
                                // therefore throws after the lookup but before the row is changed.
                                var executionId = StatusService.CreateExecution(
                                    eventData.TenantId.Value,
                                    eventData.UserId.Value,
                                    "Sos.OperationCapturedThroughApi",
                                    L(
                                        $"SosOperationCapturedThroughApi.FriendlyName"
                                    )
                                );

                                Logger.Info(
                                    $"Sos.OperationCapturedThroughApi - HandleEvent - Starting - TenantId = {eventData.TenantId} - ExecutionId = {executionId}"
                                );

                                control.ExecutionId = executionId;
                                // The suffix :0 is written in every branch, and nothing in this
                                // handler changes it afterwards, so every claimed row ends up with
                                // this same identifier value.
                                control.BusinessRulesIdentifier =
                                    "Sos.OperationCapturedThroughApi:0";
                                dbContex.SosCaptureBusinessRulesProcessControl.Update(control);
                                // The change is flushed into the RequiresNew transaction here, and
                                // it is committed together with anything else written in this unit
                                // of work when Complete runs.
                                dbContex.SaveChanges();

                                EnqueueJob<
                                    OperationCapturedThroughApiAsyncBackgroundJob,
                                    JobArgs
                                >(
                                    new JobArgs
                                    {
                                        TenantId = eventData.TenantId.Value,
                                        ExecutionId = executionId,
                                        User = new
                                            UserIdentifier(
                                                    eventData.TenantId.Value,
                                                    eventData.UserId.Value
                                                )
                                            as UserIdentifier,
                                        Args = new JobArgCollection
                                        {
                                            new JobArg
                                            {
                                                // Enum.GetName(SosBusinesses.Psp) yields "Psp".
                                                Name = "SosBusiness",
                                                Value = Enum.GetName(SosBusinesses.Psp)
                                            },
                                            new JobArg
                                            {
                                                Name = "BusinessRulesProcessControlId",
                                                Value = control.Id
                                            }
                                        }
                                    }
                                );
                            }
                            else if (SosSystemRepositoryNames.SgrOperacionCaptureOnly
                                .Equals(
                                    eventData.RepositoryName
                                )
                            )
                            {
                                // The lookup is the same as in the other branches: a missing
                                // control record means the event is skipped.
                                var control = dbContex.SosCaptureBusinessRulesProcessControl.FirstOrDefault(
                                    x =>
                                        x.BusinessRulesIdentifier
                                        == eventData.Data
                                        && x.ExecutionId == eventData.ExecutionId
                                        && x.TenantId == eventData.TenantId
                                );
                                // A record already claimed by an earlier event has identifier
                                // Sos.OperationCapturedThroughApi:0. It can only match here if
                                // eventData.Data carries exactly that string and ExecutionId
                                // carries the execution id written when the record was claimed.
                                if (control == null)
                                {
                                    return;
                                }

                                var executionId = StatusService.CreateExecution(
                                    eventData.TenantId.Value,
                                    eventData.UserId.Value,
                                    "Sos.OperationCapturedThroughApi",
                                    L(
                                        $"SosOperationCapturedThroughApi.FriendlyName"
                                    )
                                );

                                Logger.Info(
                                    $"Sos.OperationCapturedThroughApi - HandleEvent - Starting - TenantId = {eventData.TenantId} - ExecutionId = {executionId}"
                                );

                                control.ExecutionId = executionId;
                                control.BusinessRulesIdentifier =
                                    "Sos.OperationCapturedThroughApi:0";
                                dbContex.SosCaptureBusinessRulesProcessControl.Update(control);
                                dbContex.SaveChanges();

                                // The Sgr job is enqueued with the tenant and user ids carried by
                                // the event rather than any session values, because the session
                                // may hold no tenant here.
                                EnqueueJob<
                                    OperationCapturedThroughApiAsyncBackgroundJob,
                                    JobArgs
                                >(
                                    new JobArgs
                                    {
                                        TenantId = eventData.TenantId.Value,
                                        ExecutionId = executionId,
                                        User = new
                                            UserIdentifier(
                                                    eventData.TenantId.Value,
                                                    eventData.UserId.Value
                                                )
                                            as UserIdentifier,
                                        Args = new JobArgCollection
                                        {
                                            new JobArg
                                            {
                                                // "Sgr" is the value GetName returns here.
                                                Name = "SosBusiness",
                                                Value = Enum.GetName(SosBusinesses.Sgr)
                                            },
                                            new JobArg
                                            {
                                                Name = "BusinessRulesProcessControlId",
                                                Value = control.Id
                                            }
                                        }
                                    }
                                );
                            }
                            else if (SosSystemRepositoryNames.CvaOperacionCaptureOnly
                                .Equals(
                                    eventData.RepositoryName
                                )
                            )
                            {
                                // The lookup is the same as in the other branches: a missing
                                // control record means the event is skipped.
                                var control = dbContex.SosCaptureBusinessRulesProcessControl.FirstOrDefault(
                                    x =>
                                        x.BusinessRulesIdentifier
                                        == eventData.Data
                                        && x.ExecutionId == eventData.ExecutionId
                                        && x.TenantId == eventData.TenantId
                                );
                                // Cva is the last constant checked. An event whose repository name
                                // equals none of the six constants fails every else-if test and
                                // reaches the finally block without reading or writing the control
                                // table.
                                if (control == null)
                                {
                                    return;
                                }

                                // CreateExecution receives the same tenant and user ids that the
                                // job arguments use below, so the execution and the job share one
                                // tenant and one user.
                                var executionId = StatusService.CreateExecution(
                                    eventData.TenantId.Value,
                                    eventData.UserId.Value,
                                    "Sos.OperationCapturedThroughApi",
                                    L(
                                        $"SosOperationCapturedThroughApi.FriendlyName"
                                    )
                                );

                                Logger.Info(
                                    $"Sos.OperationCapturedThroughApi - HandleEvent - Starting - TenantId = {eventData.TenantId} - ExecutionId = {executionId}"
                                );

                                // The same local executionId is written to the row before
                                // SaveChanges and then passed to the job, so the row and the job
                                // agree on the execution id.
                                control.ExecutionId = executionId;
                                control.BusinessRulesIdentifier =
                                    "Sos.OperationCapturedThroughApi:0";
                                dbContex.SosCaptureBusinessRulesProcessControl.Update(control);
                                dbContex.SaveChanges();

                                EnqueueJob<
                                    OperationCapturedThroughApiAsyncBackgroundJob,
                                    JobArgs
                                >(
                                    new JobArgs
                                    {
                                        TenantId = eventData.TenantId.Value,
                                        ExecutionId = executionId,
                                        User = new
                                            UserIdentifier(
                                                    eventData.TenantId.Value,
                                                    eventData.UserId.Value
                                                )
                                            as UserIdentifier,
                                        Args = new JobArgCollection
                                        {
                                            new JobArg
                                            {
                                                // Enum.GetName(SosBusinesses.Cva) yields "Cva".
                                                Name = "SosBusiness",
                                                Value = Enum.GetName(SosBusinesses.Cva)
                                            },
                                            new JobArg
                                            {
                                                Name = "BusinessRulesProcessControlId",
                                                Value = control.Id
                                            }
                                        }
                                    }
                                );
                            }
                        }
                        finally
                        {
                            // Complete is reached on every path, including unknown repository
                            // names and missing control records. It runs before the using blocks
                            // dispose the tenancy override and the unit of work, so the tenant id
                            // taken from the event is still in effect while the commit happens.
                            uow.Complete();
                        }
                    }
                }
            }
        }
    }
}
