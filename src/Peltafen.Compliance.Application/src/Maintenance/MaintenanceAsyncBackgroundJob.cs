/*
 * Runs one host-side maintenance task that wipes part of a tenant's data, driven by a
 * MaintenanceHistory record. ExecuteAsync validates the job arguments, loads that record, checks
 * its execution id, marks it Processing and reads its ProcessIdentifier, which picks one of five
 * reset methods. Each reset method resolves the target tenant from the TargetTenantId argument and
 * deletes or nulls rows through raw SQL in batches. Where other rows point at binary objects or
 * workflow instances, it collects those ids first. The record then moves to Completed or Error and
 * the requesting user is notified; the fields filled by ProcessArguments are read by every later
 * step.
 */
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.Logging;
using Abp.MultiTenancy;
using Abp.Notifications;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.Notifications.Dto;

namespace Peltafen.Compliance.Maintenance
{
    /// <summary>
    /// Marked for the host side. MaintenanceHistory is read and written with the tenant filter set
    /// to null, and a tenant scope is opened only inside the reset methods, using the tenant named
    /// in the arguments. As an ABP transient dependency, a new instance is resolved per request, so
    /// the per-run fields below belong to one execution of one instance.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Host)]
    public class MaintenanceAsyncBackgroundJob : AgentAsyncBackgroundJobBase<JobArgs>, ITransientDependency
    {
        /// <summary>
        /// Job name written into the log lines of this class and passed to WriteLogHeader, so
        /// changing it changes how this task is labelled in the logs and in the run header.
        /// </summary>
        public const string TaskName = "Compliance.Maintenance.Job";
        public const string HistoryIdArgName = "MaintenanceHistoryId";
        /// <summary>
        /// Name of the argument that each of the five reset methods searches for by name in
        /// args.Args to find the tenant to wipe. Its value must parse as an int greater than zero,
        /// or the method throws ArgumentException before touching any data.
        /// </summary>
        public const string TargetTenantIdArgName = "TargetTenantId";
        /// <summary>
        /// Upper bound on the rows changed by one UPDATE TOP or DELETE TOP statement in the batched
        /// loops. With 2,500 matching rows, a loop checks the count four times and runs three
        /// statements that change 1000, 1000 and 500 rows before the count reads zero.
        /// </summary>
        private const int BatchSize = 1000;

        /// <summary>
        /// Id of the MaintenanceHistory row for this run. ProcessArguments writes it through
        /// TryParse, and GetProcessIdentifierAndSetProcessing and SetProcessState read it. When
        /// parsing fails, TryParse leaves it at zero, so a later SetProcessState lookup finds no
        /// row.
        /// </summary>
        private long _maintenanceHistoryId;

        public MaintenanceAsyncBackgroundJob() : base()
        {
            // Sets the source used by L(...), so keys such as
            // ComplianceMaintenanceJob.FriendlyName and ComplianceMaintenanceJob.Msg.Failed are
            // looked up in the Maintenance source. The ArgumentException handler calls LS with the
            // Globals source instead.
            LocalizationSourceName = "Maintenance";
        }

        /// <summary>
        /// Validates the arguments, claims the history record, dispatches on its ProcessIdentifier
        /// and records the outcome. Each catch block logs the exception, tries to set the Error
        /// state and notifies the user, with a message and severity that depend on the exception
        /// type. The finally block logs the elapsed time on success and on failure alike.
        /// </summary>
        public override async Task ExecuteAsync(JobArgs args)
        {
            // Checked before the try blocks, so a null args goes straight to the caller with no
            // state change, no notification and no elapsed-time log line.
            if (args == null)
                throw new ArgumentNullException(nameof(args));

            // Started before any work, so the finally block reports the whole duration, including
            // time spent in error handling and in sending notifications.
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                try
                {
                    // Must run first. It fills _executionId, _userIdentifier and
                    // _maintenanceHistoryId, which the history lookup, SetProcessState and every
                    // notification rely on. The ArgumentExceptions it throws land in the
                    // ArgumentException handler below.
                    ProcessArguments(args);

                    // Marks the record Processing and returns its identifier. A missing record or
                    // a mismatched execution id raises InvalidOperationException, which the
                    // general handler catches and reports with Fatal severity.
                    string processIdentifier = GetProcessIdentifierAndSetProcessing(_maintenanceHistoryId);

                    // The five literals are distinct and string.Equals compares ordinally and
                    // case-sensitively, so at most one branch runs. A null or unknown identifier
                    // matches none, and the run still reaches Completed without resetting
                    // anything.
                    if ("Sys.Reset.OperationalStore".Equals(processIdentifier))
                        await ComplianceOneResetOperationalStoreAsync(args);

                    if ("Sys.Reset.PeopleStore".Equals(processIdentifier))
                        await ComplianceOneResetPeopleStoreAsync(args);

                    if ("Ldi.Reset.OperationalStore".Equals(processIdentifier))
                        await LdiResetOperationalStoreAsync(args);

                    if ("Sos.Reset.AccountStore".Equals(processIdentifier))
                        await SosResetAccountStoreAsync(args);

                    if ("Sos.Reset.OperationalStore".Equals(processIdentifier))
                        await SosResetOperationalStoreAsync(args);

                    // Reached only when no branch ran or the selected reset method returned
                    // normally. Each reset method has already sent its own success notification,
                    // so nothing more is dispatched here.
                    SetProcessState(ProcessState.Completed);
                }
                catch (PeltafenComplianceException wex)
                {
                    // The reset methods wrap failures from their data work in
                    // PeltafenComplianceException, with a Spanish message that names the tenant.
                    // That message is logged here and sent to the user word for word below.
                    TaskLogger($"{TaskName} failed with PeltafenComplianceException", wex, LogSeverity.Error);
                    // Records the failure on the history row in a fresh host-scope unit of work,
                    // separate from the unit of work the failed reset method used.
                    SetProcessState(ProcessState.Error);
                    // The only recipient is the user taken from args.User, as in every
                    // notification of this job. The text is the exception's own message, not a
                    // localized string.
                    await DispatchNotificationAsync(null, new WorkerNotificationData()
                    {
                        NotificationName = "Notification.BackgroundJob",
                        Message = wex.Message,
                        TenantId = 0,
                        UserIds = new long[] { _userIdentifier.UserId },
                        Severity = NotificationSeverity.Error
                    });
                }
                catch (ArgumentException aex)
                {
                    // Covers a missing ExecutionId, User or history id from ProcessArguments. It
                    // also covers a missing or non-positive TargetTenantId, because each reset
                    // method makes that check before its wrapping try.
                    TaskLogger($"{TaskName} failed with ArgumentException", aex, LogSeverity.Error);
                    // Guarded because, when the history id failed to parse, _maintenanceHistoryId
                    // is zero and SetProcessState throws for the missing record. That secondary
                    // failure is only logged, and the notification below is still sent.
                    try { SetProcessState(ProcessState.Error); }
                    catch (Exception sex)
                    {
                        TaskLogger($"{TaskName} failed to register state", sex, LogSeverity.Error);
                    }
                    // The user gets a generic localized message from the Globals source rather
                    // than the exception text, which stays in the task log.
                    var message = LS("Globals", "Msg.BackgroundJobFailedWithArgumentException");
                    await DispatchNotificationAsync(null, new WorkerNotificationData()
                    {
                        NotificationName = "Notification.BackgroundJob",
                        Message = message,
                        TenantId = 0,
                        UserIds = new long[] { _userIdentifier.UserId },
                        Severity = NotificationSeverity.Error
                    });
                }
                catch (Exception ex)
                {
                    // Catches everything else, such as the InvalidOperationException raised for a
                    // missing history record or an execution id mismatch. Of the three handlers,
                    // only this one notifies with Fatal severity.
                    TaskLogger($"{TaskName} failed", ex, LogSeverity.Error);
                    // Guarded like the ArgumentException case, so a failure to write the Error
                    // state does not stop the notification below from being sent.
                    try { SetProcessState(ProcessState.Error); }
                    catch (Exception sex)
                    {
                        TaskLogger($"{TaskName} failed to register state", sex, LogSeverity.Error);
                    }
                    // The message comes from the Maintenance source under
                    // ComplianceMaintenanceJob.Msg.Failed. The exception details appear only in
                    // the task log written above.
                    await DispatchNotificationAsync(null, new WorkerNotificationData()
                    {
                        NotificationName = "Notification.BackgroundJob",
                        Message = L("ComplianceMaintenanceJob.Msg.Failed"),
                        TenantId = 0,
                        UserIds = new long[] { _userIdentifier.UserId },
                        Severity = NotificationSeverity.Fatal
                    });
                }
            }
            finally
            {
                sw.Stop();
                // Elapsed parts are printed without zero padding, so a run of 1 minute, 5 seconds
                // and 30 ms is logged as 0.0:1:5.30. The leading number is the day count.
                TaskLogger($"Process completed: {sw.Elapsed.Days}.{sw.Elapsed.Hours}:{sw.Elapsed.Minutes}:{sw.Elapsed.Seconds}.{sw.Elapsed.Milliseconds}", LogSeverity.Info);
            }
        }

        /// <summary>
        /// Claims the history record for this run in its own host-scope unit of work and returns
        /// which reset to perform. It depends on ProcessArguments having set _executionId, and it
        /// receives the id parsed there.
        /// </summary>
        private string GetProcessIdentifierAndSetProcessing(long maintenanceHistoryId)
        {
            MaintenanceHistory maintenanceHistory;

            // SetTenantId(null) switches to host scope, so the MaintenanceHistory query is not
            // limited to any tenant. This lookup happens before any target tenant has been read
            // from the arguments.
            using (var uow = UnitOfWorkManager.Begin())
            using (UnitOfWorkManager.Current.SetTenantId(null))
            using (var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
            {
                // Loaded through the tracked context, so the change to ProcessState below is saved
                // by the Update call and Complete.
                maintenanceHistory = cntx.MaintenanceHistory.FirstOrDefault(x => x.Id == maintenanceHistoryId);

                if (maintenanceHistory == null)
                    throw new InvalidOperationException($"MaintenanceHistory record: {maintenanceHistoryId} not found.");

                // The ExecutionId stored on the row must equal args.ExecutionId exactly. Otherwise
                // the method throws before touching the state, and the row keeps whatever state it
                // had.
                if (maintenanceHistory.ExecutionId != _executionId)
                    throw new InvalidOperationException("Execution Id missmatch.");

                // Saved before any reset work starts, so the row shows Processing for the whole
                // reset. SetProcessState later overwrites it with Completed or Error.
                maintenanceHistory.ProcessState = ProcessState.Processing;

                cntx.MaintenanceHistory.Update(maintenanceHistory);
                // In ABP, a unit of work disposed without Complete does not save its changes, so
                // without this call the Processing state would not be stored.
                uow.Complete();
            }

            // Read from the entity after the unit of work is disposed. Only an already loaded
            // string property is used, so no further database access is needed.
            return maintenanceHistory.ProcessIdentifier;
        }

        /// <summary>
        /// Validates the job arguments in a fixed order and stores them in fields, throwing
        /// ArgumentException at the first missing value. The log header is written only after all
        /// three checks pass, so invalid arguments produce no header.
        /// </summary>
        private void ProcessArguments(JobArgs args)
        {
            if (string.IsNullOrWhiteSpace(args.ExecutionId))
            {
                throw new ArgumentException("Missing args.ExecutionId");
            }
            // Kept in the inherited field that GetProcessIdentifierAndSetProcessing compares with
            // MaintenanceHistory.ExecutionId.
            _executionId = args.ExecutionId;

            if (args.User == null)
            {
                throw new ArgumentException("Missing args.User");
            }
            // Recipient of every notification this job sends, for both success and failure.
            _userIdentifier = args.User;
            // Takes the first entry of args.Args whatever its name, unlike the tenant id, which is
            // looked up by name. "42" yields 42. "0", "-3", "abc", an empty value or an empty list
            // are all rejected, since FirstOrDefault then gives null and the empty string fails to
            // parse.
            if (!long.TryParse(args.Args.FirstOrDefault()?.Value ?? string.Empty, out _maintenanceHistoryId) || _maintenanceHistoryId <= 0)
            {
                throw new ArgumentException($"Missing maintenance history Id");
            }

            // Writes the run header with the task name and the localized friendly name and
            // description, using the execution id stored above.
            WriteLogHeader(args, _executionId, TaskName, L("ComplianceMaintenanceJob.FriendlyName"), L("ComplianceMaintenanceJob.Description"));
        }

        /// <summary>
        /// Reloads the history row by _maintenanceHistoryId in a fresh host-scope unit of work and
        /// saves the given state. It throws InvalidOperationException when the row is missing,
        /// which is why two of the error handlers call it inside their own try.
        /// </summary>
        private void SetProcessState(ProcessState state)
        {
            using (var uow = UnitOfWorkManager.Begin())
            using (UnitOfWorkManager.Current.SetTenantId(null))
            using (var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
            {
                var maintenanceHistory = cntx.MaintenanceHistory.FirstOrDefault(x => x.Id == _maintenanceHistoryId)
                    ?? throw new InvalidOperationException($"MaintenanceHistory record: {_maintenanceHistoryId} not found.");

                maintenanceHistory.ProcessState = state;

                cntx.MaintenanceHistory.Update(maintenanceHistory);

                uow.Complete();
            }
        }

        /// <summary>
        /// Deletes the given workflow instances together with their Discussion and Job rows, one
        /// instance at a time, on the caller's already opened connection. Callers read these ids
        /// before they delete the alert rows that hold them, since afterwards the ids can no longer
        /// be found.
        /// </summary>
        private void ResetWorkflowInstances(SqlServerApi dbapi, params string[] workflowInstanceIds)
        {
            // A null or empty array returns before anything is logged, so callers can pass the
            // result of a query that found no instances.
            if (workflowInstanceIds == null || workflowInstanceIds.Length == 0)
                return;

            TaskLogger("Reseting workflow instances.", LogSeverity.Info);

            // Each id costs three separate DELETE statements, with no batching, so 50 instances
            // mean 150 round trips.
            for (int i = 0; i < workflowInstanceIds.Length; i++)
            {
                TaskLogger($"Reseting workflow: {workflowInstanceIds[i]}.", LogSeverity.Debug);
                using (var cmd = dbapi.CreateCommand(CommandType.Text))
                {
                    // Discussion and Job rows for the instance are removed before the
                    // WorkflowInstance row itself, so no row still carrying this InstanceId
                    // remains when the instance goes.
                    cmd.CommandText = "DELETE FROM [Workflows].[Discussion] WHERE [InstanceId] = @p_Id_0";
                    // Each statement uses a fresh command, and the id is bound as a parameter
                    // rather than written into the SQL text.
                    cmd.Parameters.Add(new SqlParameter("@p_Id_0", workflowInstanceIds[i]));
                    dbapi.ExecuteNonQuery(cmd);
                }

                using (var cmd = dbapi.CreateCommand(CommandType.Text))
                {
                    cmd.CommandText = "DELETE FROM [Workflows].[Job] WHERE [InstanceId] = @p_Id_0";
                    cmd.Parameters.Add(new SqlParameter("@p_Id_0", workflowInstanceIds[i]));
                    dbapi.ExecuteNonQuery(cmd);
                }

                using (var cmd = dbapi.CreateCommand(CommandType.Text))
                {
                    cmd.CommandText = "DELETE FROM [Workflows].[WorkflowInstance] WHERE [Id] = @p_Id_0";
                    cmd.Parameters.Add(new SqlParameter("@p_Id_0", workflowInstanceIds[i]));
                    dbapi.ExecuteNonQuery(cmd);
                }
            }
        }

        /// <summary>
        /// Clears a tenant's risk assessment results and its KYC and due diligence data, while the
        /// customer and supplier rows themselves stay. Raw SQL runs on a connection for the target
        /// tenant, and the tenant-scoped unit of work serves the EF reads of binary object ids.
        /// References to assessments are nulled before assessments are deleted, and binary object
        /// ids are read before the rows holding them go.
        /// </summary>
        private async Task ComplianceOneResetOperationalStoreAsync(JobArgs args)
        {
            TaskLogger("ComplianceOneResetOperationalStoreAsync - START", LogSeverity.Info);

            int targetTenantId = 0;
            // Looked up by name, unlike the history id. A missing, non-numeric, zero or negative
            // value throws here, outside the try below, so it is not wrapped, and the user gets
            // the generic localized argument message.
            if (!int.TryParse(args.Args.FirstOrDefault(x => x.Name == TargetTenantIdArgName)?.Value ?? "", out targetTenantId) || targetTenantId <= 0)
                throw new ArgumentException("ComplianceOneResetOperationalStore requiere Id de suscriptor");
            // Assigned to the inherited _tenantId field before the tenant record is loaded.
            _tenantId = targetTenantId;

            // Resolved before the try, so the tenant's Name is available for both the success and
            // the failure message.
            var targetTenant = GetTenant(targetTenantId);

            try
            {
                // Two channels to the data: SqlServerApi runs the batched statements on a
                // connection built for the target tenant, and the unit of work scoped to
                // targetTenant.Id is used for the EF queries that collect binary object ids.
                using (var dbapi = new SqlServerApi(GetDbConnection(targetTenant)))
                using (var uow = UnitOfWorkManager.Begin())
                using (UnitOfWorkManager.Current.SetTenantId(targetTenant.Id))
                using (var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                {
                    try
                    {
                        // Opened once for every statement in this method and closed in the finally
                        // below, whether or not a step throws.
                        dbapi.OpenConnection();
                        //People.CustomerRiskAssessment
                        TaskLogger("ComplianceOneResetOperationalStore - Reseting People.Customer risk assessment results.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            // The pattern used throughout: cmdv counts the rows still matching and
                            // cmd changes at most BatchSize of them, repeating until the count is
                            // zero. This UPDATE clears RiskAssessmentId, which is part of its own
                            // WHERE clause, so each pass shrinks the matching set and the loop
                            // ends.
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [People].[Customer] WHERE [TenantId] = {targetTenant.Id} AND [RiskAssessmentId] IS NOT NULL";
                            cmd.CommandText = $"UPDATE TOP({BatchSize}) [People].[Customer] SET [RiskAssessmentId] = NULL, [RiskAssessmentIgr] = NULL, [RiskAssessmentPonderacionTotal] = NULL WHERE [TenantId] = {targetTenant.Id} AND [RiskAssessmentId] IS NOT NULL";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //People.SupplierRiskAssessment
                        TaskLogger("ComplianceOneResetOperationalStore - Reseting People.Supplier risk assessment results.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [People].[Supplier] WHERE [TenantId] = {targetTenant.Id} AND [RiskAssessmentId] IS NOT NULL";
                            // The same update for suppliers. Together with the customer step, it
                            // runs before RM.RiskAssessment rows are deleted, so no customer or
                            // supplier still carries an assessment id when those rows go.
                            cmd.CommandText = $"UPDATE TOP({BatchSize}) [People].[Supplier] SET [RiskAssessmentId] = NULL, [RiskAssessmentIgr] = NULL, [RiskAssessmentPonderacionTotal] = NULL WHERE [TenantId] = {targetTenant.Id} AND [RiskAssessmentId] IS NOT NULL";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //RM.UserRequestHistory
                        TaskLogger("ComplianceOneResetOperationalStore - Reseting RM.UserRequestHistory.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [RM].[UserRequestHistory] WHERE [TenantId] = {targetTenant.Id}";
                            // DELETE loops have the same shape. With 1,000 history rows, the count
                            // reads 1000, one delete runs, the count reads 0 and the loop stops.
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [RM].[UserRequestHistory] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //RiskAssessmentBatchHistory
                        TaskLogger("ComplianceOneResetOperationalStore - Reseting RM.RiskAssessmentBatchHistory.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [RM].[RiskAssessmentBatchHistory] WHERE [TenantId] = {targetTenant.Id}";
                            // Batch history and concepts are cleared before the assessments
                            // themselves, leaving RM.RiskAssessment as the last RM table handled
                            // here.
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [RM].[RiskAssessmentBatchHistory] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //RiskAssessmentConcept
                        TaskLogger("ComplianceOneResetOperationalStore - Reseting RM.RiskAssessmentConcept.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [RM].[RiskAssessmentConcept] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [RM].[RiskAssessmentConcept] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //RiskAssessment.References
                        TaskLogger("ComplianceOneResetOperationalStore - Reseting RM.RiskAssessment references.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [RM].[RiskAssessment] WHERE [TenantId] = {targetTenant.Id} AND ([PrevAssessmentId] IS NOT NULL OR [NextAssessmentId] IS NOT NULL)";
                            // Clears the Prev and Next links between assessments, so that no
                            // assessment still points at another when the batched DELETE below
                            // removes them. The OR matches rows with either link set, and nulling
                            // both columns takes each updated row out of the condition.
                            cmd.CommandText = $"UPDATE TOP({BatchSize}) [RM].[RiskAssessment] SET [PrevAssessmentId] = NULL, [NextAssessmentId] = NULL WHERE [TenantId] = {targetTenant.Id} AND ([PrevAssessmentId] IS NOT NULL OR [NextAssessmentId] IS NOT NULL)";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //RM.RiskAssessment
                        TaskLogger("ComplianceOneResetOperationalStore - Reseting RM.RiskAssessment.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [RM].[RiskAssessment] WHERE [TenantId] = {targetTenant.Id}";
                            // Runs after every step that referred to assessments: customer and
                            // supplier results, batch history, concepts and the Prev/Next links.
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [RM].[RiskAssessment] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //VencimientoKYC
                        TaskLogger("ComplianceOneResetOperationalStore - Reseting People.Customer VencimientoKYC.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [People].[Customer] WHERE [TenantId] = {targetTenant.Id} AND [VencimientoKYC] IS NOT NULL";
                            // Only the KYC expiry column is cleared; the customer rows remain.
                            // Each pass nulls a column that the WHERE clause tests, so the count
                            // falls to zero.
                            cmd.CommandText = $"UPDATE TOP({BatchSize}) [People].[Customer] SET [VencimientoKYC] = NULL WHERE [TenantId] = {targetTenant.Id} AND [VencimientoKYC] IS NOT NULL";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //People.CustomerKyc
                        TaskLogger("ComplianceOneResetOperationalStore - Reseting People.CustomerKyc.", LogSeverity.Info);
                        // Binary object ids are read before the KYC rows are deleted, since
                        // afterwards nothing links those objects to this tenant. AsNoTracking
                        // keeps EF from tracking entities that raw SQL is about to remove.
                        var customerKycBoData = cntx.CustomerKyc
                            .AsNoTracking()
                            .Where(x => x.TenantId == targetTenant.Id)
                            .Select(x => x.BinaryObjectId)
                            .ToArray();
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [People].[CustomerKyc] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [People].[CustomerKyc] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        // Skipped when the tenant had no KYC rows. The binary objects are removed
                        // only after their KYC rows, so no KYC row points at an already deleted
                        // object during the run.
                        if (customerKycBoData.Length > 0)
                        {
                            TaskLogger("ComplianceOneResetOperationalStore - Reseting customer KYC binary objects.", LogSeverity.Info);
                            using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                            {
                                cmdv.CommandText = $"DELETE FROM [dbo].[AppBinaryObjects] WHERE [Id] = @p_Id_0";
                                // One command is prepared with a uniqueidentifier parameter and
                                // reused for every id, with only the parameter value changing.
                                cmdv.Parameters.Add(new SqlParameter("@p_Id_0", SqlDbType.UniqueIdentifier));
                                for (int i = 0; i < customerKycBoData.Length; i++)
                                {
                                    cmdv.Parameters[0].Value = customerKycBoData[i];
                                    try
                                    {
                                        // A failure for one object is swallowed and the loop moves
                                        // on to the next id, so these deletions cannot fail the
                                        // reset.
                                        dbapi.ExecuteNonQuery(cmdv);
                                    }
                                    catch { }
                                }
                            }
                            // Drops the reference to the id array once the objects are processed;
                            // nothing later in the method reads it.
                            customerKycBoData = null;
                        }
                        //People.SupplierDueDilligenceProcess
                        TaskLogger("ComplianceOneResetOperationalStore - Reseting People.SupplierDueDilligenceProcess.", LogSeverity.Info);
                        // Uses the same read-then-delete order as the KYC step: supplier due
                        // diligence process rows first, then their binary objects.
                        var supplierKycBoData = cntx.SupplierDueDilligenceProcesses
                            .AsNoTracking()
                            .Where(x => x.TenantId == targetTenant.Id)
                            .Select(x => x.BinaryObjectId)
                            .ToArray();
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [People].[SupplierDueDilligenceProcess] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [People].[SupplierDueDilligenceProcess] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        // Skipped when no supplier due diligence process rows existed for the
                        // tenant. Otherwise each object is deleted on its own, and failures are
                        // ignored.
                        if (supplierKycBoData.Length > 0)
                        {
                            TaskLogger("ComplianceOneResetOperationalStore - Reseting supplier due dilligence process binary objects.", LogSeverity.Info);
                            using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                            {
                                cmdv.CommandText = $"DELETE FROM [dbo].[AppBinaryObjects] WHERE [Id] = @p_Id_0";
                                cmdv.Parameters.Add(new SqlParameter("@p_Id_0", SqlDbType.UniqueIdentifier));
                                for (int i = 0; i < supplierKycBoData.Length; i++)
                                {
                                    cmdv.Parameters[0].Value = supplierKycBoData[i];
                                    try
                                    {
                                        dbapi.ExecuteNonQuery(cmdv);
                                    }
                                    catch { }
                                }
                            }
                            supplierKycBoData = null;
                        }
                        //People.DueDilligenceProcessStep
                        TaskLogger("ComplianceOneResetOperationalStore - Reseting People.DueDilligenceProcessStep.", LogSeverity.Info);
                        // DueDilligenceProcessStep rows are cleared before DueDilligenceProcess
                        // rows, which follow next.
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [People].[DueDilligenceProcessStep] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [People].[DueDilligenceProcessStep] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //People.DueDilligenceProcess
                        TaskLogger("ComplianceOneResetOperationalStore - Reseting People.DueDilligenceProcess.", LogSeverity.Info);
                        // Last table of this reset. The success notification that follows is sent
                        // while the connection is still open.
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [People].[DueDilligenceProcess] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [People].[DueDilligenceProcess] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //DispatchNotification
                        await DispatchNotificationAsync(null, new WorkerNotificationData()
                        {
                            NotificationName = "Notification.BackgroundJob",
                            Message = $"Reseteo operacional del sistema del suscriptor: {targetTenant.Name} finalizado exitosamente.",
                            TenantId = 0,
                            UserIds = new long[] { _userIdentifier.UserId },
                            Severity = NotificationSeverity.Success
                        });
                    }
                    finally { dbapi.CloseConnection(); }
                    // Completes the tenant unit of work after the connection is closed. In this
                    // method the success notification is sent inside the inner try, before this
                    // call, whereas the LDI and SOS operational resets notify after their blocks
                    // end.
                    uow.Complete();
                }
            }
            catch (Exception ex)
            {
                // Any exception inside the try, including those from GetDbConnection or the EF
                // reads, is wrapped with a Spanish message naming the tenant and the method path.
                // The ArgumentException check above runs outside this try and is not wrapped. The
                // wrapped exception reaches the PeltafenComplianceException handler in
                // ExecuteAsync, with the original passed along as the inner exception.
                throw new PeltafenComplianceException($"El reseteo operacional del sistema del suscriptor: {targetTenant.Name} falló.", GetType().FullName + ".ComplianceOneResetOperationalStoreAsync", ex);
            }
            finally
            {
                // Logs END on success and on a wrapped failure. When the tenant-id check above
                // throws, only START is logged.
                TaskLogger("ComplianceOneResetOperationalStoreAsync - END", LogSeverity.Info);
            }
        }
        /// <summary>
        /// Deletes a tenant's people data: customer and supplier documents with their binary
        /// objects, People.Customer, People.SupplierBankAccount, People.Supplier,
        /// People.CorporateStructure, People.Domicilio, People.PersonActividad and finally
        /// People.Person. It uses the same connection, unit of work, batched loops, argument check
        /// and error wrapping as the operational reset.
        /// </summary>
        private async Task ComplianceOneResetPeopleStoreAsync(JobArgs args)
        {
            TaskLogger("ComplianceOneResetPeopleStoreAsync - START", LogSeverity.Info);

            int targetTenantId = 0;
            // A missing or non-positive TargetTenantId throws here, before the wrapping try, and
            // is reported through the generic argument message in ExecuteAsync.
            if (!int.TryParse(args.Args.FirstOrDefault(x => x.Name == TargetTenantIdArgName)?.Value ?? "", out targetTenantId) || targetTenantId <= 0)
                throw new ArgumentException("ComplianceOneResetPeopleStore requiere Id de suscriptor");
            _tenantId = targetTenantId;

            var targetTenant = GetTenant(targetTenantId);

            try
            {
                // The batched statements run on the tenant connection, and the unit of work scoped
                // to the tenant serves the two EF reads of document binary object ids.
                using (var dbapi = new SqlServerApi(GetDbConnection(targetTenant)))
                using (var uow = UnitOfWorkManager.Begin())
                using (UnitOfWorkManager.Current.SetTenantId(targetTenant.Id))
                using (var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                {
                    try
                    {
                        dbapi.OpenConnection();
                        //CustomerDocument BinaryObjects
                        TaskLogger("ComplianceOneResetPeopleStoreAsync - Reseting People.CustomerDocument.", LogSeverity.Info);
                        // Only documents that have a binary object are read, and Value unwraps the
                        // nullable id. Documents without an object are still deleted by the loop
                        // below.
                        var cntdocboData = cntx.CustomerDocuments
                            .AsNoTracking()
                            .Where(x => x.TenantId == targetTenant.Id && x.BinaryObjectId != null)
                            .Select(x => x.BinaryObjectId.Value)
                            .ToArray();
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            // Deletes every CustomerDocument row of the tenant in batches, whether
                            // or not it had a binary object.
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [People].[CustomerDocument] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [People].[CustomerDocument] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        // Runs only if some document had an object. Each AppBinaryObjects row is
                        // deleted on its own after the documents are gone, and per-id failures are
                        // ignored.
                        if (cntdocboData.Length > 0)
                        {
                            TaskLogger("ComplianceOneResetPeopleStoreAsync - Reseting customer documents binary objects.", LogSeverity.Info);
                            using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                            {
                                cmdv.CommandText = $"DELETE FROM [dbo].[AppBinaryObjects] WHERE [Id] = @p_Id_0";
                                cmdv.Parameters.Add(new SqlParameter("@p_Id_0", SqlDbType.UniqueIdentifier));
                                for (int i = 0; i < cntdocboData.Length; i++)
                                {
                                    cmdv.Parameters[0].Value = cntdocboData[i];
                                    try
                                    {
                                        dbapi.ExecuteNonQuery(cmdv);
                                    }
                                    catch { }
                                }
                            }
                            cntdocboData = null;
                        }
                        //People.Customer
                        TaskLogger("ComplianceOneResetPeopleStoreAsync - Reseting People.Customer.", LogSeverity.Info);
                        // Customers are deleted after their documents and before People.Person,
                        // the last table this method clears.
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [People].[Customer] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [People].[Customer] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //People.SupplierBankAccount
                        TaskLogger("ComplianceOneResetPeopleStoreAsync - Reseting People.SupplierBankAccount.", LogSeverity.Info);
                        // Supplier bank accounts are removed before People.Supplier, two steps
                        // below.
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [People].[SupplierBankAccount] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [People].[SupplierBankAccount] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //SupplierDocument BinaryObjects
                        TaskLogger("ComplianceOneResetPeopleStoreAsync - Reseting People.SupplierDocument.", LogSeverity.Info);
                        // Read before the SupplierDocument delete for the same reason as customer
                        // documents: once those rows are gone, nothing left ties these ids to the
                        // tenant.
                        var supplierDocboData = cntx.SupplierDocuments
                            .AsNoTracking()
                            .Where(x => x.TenantId == targetTenant.Id && x.BinaryObjectId != null)
                            .Select(x => x.BinaryObjectId.Value)
                            .ToArray();
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [People].[SupplierDocument] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [People].[SupplierDocument] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        // Same per-id delete as for customer documents. The array is non-empty
                        // only when some supplier document had a binary object.
                        if (supplierDocboData.Length > 0)
                        {
                            TaskLogger("ComplianceOneResetPeopleStoreAsync - Reseting supplier documents binary objects.", LogSeverity.Info);
                            using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                            {
                                cmdv.CommandText = $"DELETE FROM [dbo].[AppBinaryObjects] WHERE [Id] = @p_Id_0";
                                cmdv.Parameters.Add(new SqlParameter("@p_Id_0", SqlDbType.UniqueIdentifier));
                                for (int i = 0; i < supplierDocboData.Length; i++)
                                {
                                    cmdv.Parameters[0].Value = supplierDocboData[i];
                                    try
                                    {
                                        dbapi.ExecuteNonQuery(cmdv);
                                    }
                                    catch { }
                                }
                            }
                            supplierDocboData = null;
                        }
                        //People.Supplier
                        TaskLogger("ComplianceOneResetPeopleStoreAsync - Reseting People.Supplier.", LogSeverity.Info);
                        // Runs after supplier bank accounts and supplier documents have been
                        // removed.
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [People].[Supplier] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [People].[Supplier] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //People.CorporateStructure
                        TaskLogger("ComplianceOneResetPeopleStoreAsync - Reseting People.CorporateStructure.", LogSeverity.Info);
                        // People.CorporateStructure, People.Domicilio and People.PersonActividad
                        // are each cleared before People.Person.
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [People].[CorporateStructure] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [People].[CorporateStructure] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //People.Domicilio
                        TaskLogger("ComplianceOneResetPeopleStoreAsync - Reseting People.Domicilio.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [People].[Domicilio] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [People].[Domicilio] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //People.PersonActividad
                        TaskLogger("ComplianceOneResetPeopleStoreAsync - Reseting People.PersonActividad.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [People].[PersonActividad] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [People].[PersonActividad] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //People.Person
                        TaskLogger("ComplianceOneResetPeopleStoreAsync - Reseting People.Person.", LogSeverity.Info);
                        // Last delete. By this point the count loops above have each reached zero
                        // for customers, suppliers and the other tables listed.
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [People].[Person] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [People].[Person] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //DispatchNotification
                        await DispatchNotificationAsync(null, new WorkerNotificationData()
                        {
                            NotificationName = "Notification.BackgroundJob",
                            Message = $"Reseteo de personas del sistema del suscriptor: {targetTenant.Name} finalizado exitosamente.",
                            TenantId = 0,
                            UserIds = new long[] { _userIdentifier.UserId },
                            Severity = NotificationSeverity.Success
                        });
                    }
                    finally { dbapi.CloseConnection(); }
                    // As in the operational reset, the success notification has already been sent
                    // before the connection closes and this unit of work completes.
                    uow.Complete();
                }
            }
            catch (Exception ex)
            {
                // The wrapped message names the tenant, and the original exception is passed as
                // the inner exception to the PeltafenComplianceException handler in ExecuteAsync.
                throw new PeltafenComplianceException($"El reseteo de personas del sistema del suscriptor: {targetTenant.Name} falló.", GetType().FullName + ".ComplianceOneResetPeopleStoreAsync", ex);
            }
            finally
            {
                TaskLogger("ComplianceOneResetPeopleStoreAsync - END", LogSeverity.Info);
            }
        }
        /// <summary>
        /// Clears a tenant's LDI data: Ldi.SourceKindBatchControlAlertAttachment rows with their
        /// binary objects, the workflow instances of alerts, the alerts, Ldi.PersonControlRecord,
        /// Ldi.BatchControlRecord and the evaluation tables. The setup matches the people reset,
        /// but the success notification is sent only after the unit of work completes.
        /// </summary>
        private async Task LdiResetOperationalStoreAsync(JobArgs args)
        {
            TaskLogger("LdiResetOperationalStoreAsync - START", LogSeverity.Info);

            int targetTenantId = 0;
            // A missing or non-positive TargetTenantId throws outside the try, so it reaches the
            // ArgumentException handler unwrapped.
            if (!int.TryParse(args.Args.FirstOrDefault(x => x.Name == TargetTenantIdArgName)?.Value ?? "", out targetTenantId) || targetTenantId <= 0)
                throw new ArgumentException("LdiResetOperationalStoreAsync requiere Id de suscriptor");
            _tenantId = targetTenantId;

            var targetTenant = GetTenant(targetTenantId);

            try
            {
                // The tenant connection carries the raw SQL. The tenant-scoped unit of work serves
                // the EF reads of attachment binary object ids and alert workflow instance ids.
                using (var dbapi = new SqlServerApi(GetDbConnection(targetTenant)))
                using (var uow = UnitOfWorkManager.Begin())
                using (UnitOfWorkManager.Current.SetTenantId(targetTenant.Id))
                using (var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                {
                    try
                    {
                        dbapi.OpenConnection();
                        //Ldi.SourceKindBatchControlAlertAttachment BinaryObjects
                        TaskLogger("LdiResetOperationalStoreAsync - Reseting Ldi.SourceKindBatchControlAlertAttachment.", LogSeverity.Info);
                        // Ids come from this tenant's attachment rows and are read before the loop
                        // below deletes those rows.
                        var nexalboData = cntx.SourceKindsBatchControlAttachments
                            .AsNoTracking()
                            .Where(x => x.TenantId == targetTenant.Id)
                            .Select(x => x.BinaryObjectId)
                            .ToArray();
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Ldi].[SourceKindBatchControlAlertAttachment] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Ldi].[SourceKindBatchControlAlertAttachment] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        // Same per-id delete of AppBinaryObjects as in the other resets. A failing
                        // id is skipped, and the run continues.
                        if (nexalboData.Length > 0)
                        {
                            TaskLogger("LdiResetOperationalStoreAsync - Reseting alert attachments binary objects.", LogSeverity.Info);
                            using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                            {
                                cmdv.CommandText = $"DELETE FROM [dbo].[AppBinaryObjects] WHERE [Id] = @p_Id_0";
                                cmdv.Parameters.Add(new SqlParameter("@p_Id_0", SqlDbType.UniqueIdentifier));
                                for (int i = 0; i < nexalboData.Length; i++)
                                {
                                    cmdv.Parameters[0].Value = nexalboData[i];
                                    try
                                    {
                                        dbapi.ExecuteNonQuery(cmdv);
                                    }
                                    catch { }
                                }
                            }
                            nexalboData = null;
                        }
                        //Ldi.SourceKindBatchControlAlert
                        TaskLogger("LdiResetOperationalStoreAsync - Reseting Ldi.SourceKindsBatchControlAlerts.", LogSeverity.Info);

                        //Workflows reset
                        ResetWorkflowInstances(
                            dbapi, cntx.SourceKindsBatchControlAlerts
                                .AsNoTracking()
                                .Where(x => x.TenantId == targetTenant.Id && x.WorkflowInstanceId != null)
                                .Select(x => x.WorkflowInstanceId)
                                .ToArray());

                        // Workflow instances linked to these alerts were deleted just above, using
                        // ids read while the alerts still existed; only alerts with a
                        // WorkflowInstanceId took part. The alert rows themselves go now.
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Ldi].[SourceKindBatchControlAlert] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Ldi].[SourceKindBatchControlAlert] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Ldi.PersonControlRecord
                        TaskLogger("LdiResetOperationalStoreAsync - Reseting Ldi.PersonControlRecord.", LogSeverity.Info);
                        // Control records are cleared after the alerts and before the evaluation
                        // tables.
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Ldi].[PersonControlRecord] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Ldi].[PersonControlRecord] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Ldi.BatchControlRecord
                        TaskLogger("LdiResetOperationalStoreAsync - Reseting Ldi.BatchControlRecord.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Ldi].[BatchControlRecord] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Ldi].[BatchControlRecord] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Ldi.EvaluationBulletin
                        TaskLogger("LdiResetOperationalStoreAsync - Reseting Ldi.EvaluationBulletin.", LogSeverity.Info);
                        // Ldi.EvaluationBulletin, Ldi.EvaluationMatch and Ldi.EvaluationClobData
                        // are cleared in turn before Ldi.Evaluation.
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Ldi].[EvaluationBulletin] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Ldi].[EvaluationBulletin] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Ldi.EvaluationMatch
                        TaskLogger("LdiResetOperationalStoreAsync - Reseting Ldi.EvaluationMatch.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Ldi].[EvaluationMatch] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Ldi].[EvaluationMatch] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Ldi.EvaluationClobData
                        TaskLogger("LdiResetOperationalStoreAsync - Reseting Ldi.EvaluationClobData.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Ldi].[EvaluationClobData] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Ldi].[EvaluationClobData] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Ldi.Evaluation
                        TaskLogger("LdiResetOperationalStoreAsync - Reseting Ldi.Evaluation.", LogSeverity.Info);
                        // Ldi.Evaluation is the last table of this reset.
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Ldi].[Evaluation] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Ldi].[Evaluation] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                    }
                    finally { dbapi.CloseConnection(); }
                    // Completes the unit of work after the connection closes. Only then is the
                    // success notification sent, so a failure in Complete leads to the failure
                    // message alone.
                    uow.Complete();
                }
                //DispatchNotification
                await DispatchNotificationAsync(null, new WorkerNotificationData()
                {
                    NotificationName = "Notification.BackgroundJob",
                    Message = $"Reseteo operacional de LDI del suscriptor: {targetTenant.Name} finalizado exitosamente.",
                    TenantId = 0,
                    UserIds = new long[] { _userIdentifier.UserId },
                    Severity = NotificationSeverity.Success
                });
            }
            catch (Exception ex)
            {
                // Wrapped with the tenant name and method path. This wrapping also covers a
                // failing success notification, because the dispatch sits inside this try.
                throw new PeltafenComplianceException($"El reseteo de operacional de LDI del suscriptor: {targetTenant.Name} falló.", GetType().FullName + ".LdiResetOperationalStoreAsync", ex);
            }
            finally
            {
                TaskLogger("LdiResetOperationalStoreAsync - END", LogSeverity.Info);
            }
        }
        /// <summary>
        /// Deletes a tenant's SOS accounts, Sos.CuentaPerson rows first and then Sos.Cuenta.
        /// Everything is raw SQL on the target tenant's connection, and the success notification
        /// follows once that connection's using block ends.
        /// </summary>
        private async Task SosResetAccountStoreAsync(JobArgs args)
        {
            TaskLogger("SosResetAccountStoreAsync - START", LogSeverity.Info);

            int targetTenantId = 0;
            // A missing or non-positive TargetTenantId throws before the try, so it is reported as
            // an argument error rather than a wrapped failure.
            if (!int.TryParse(args.Args.FirstOrDefault(x => x.Name == TargetTenantIdArgName)?.Value ?? "", out targetTenantId) || targetTenantId <= 0)
                throw new ArgumentException("SosResetAccountStore requiere Id de suscriptor");
            _tenantId = targetTenantId;

            var targetTenant = GetTenant(targetTenantId);

            try
            {
                // Only the SqlServerApi connection is opened. With no EF reads here, no unit of
                // work or tenant scope is set up.
                using (var dbapi = new SqlServerApi(GetDbConnection(targetTenant)))
                {
                    try
                    {
                        dbapi.OpenConnection();
                        //Sos.CuentaPerson
                        TaskLogger("SosResetAccountStoreAsync - Reseting Sos.CuentaPerson.", LogSeverity.Info);
                        // CuentaPerson rows are removed before Sos.Cuenta, so no account link
                        // remains when the accounts are deleted.
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Sos].[CuentaPerson] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Sos].[CuentaPerson] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Sos.Cuenta
                        TaskLogger("SosResetAccountStoreAsync - Reseting Sos.Cuenta.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Sos].[Cuenta] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Sos].[Cuenta] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                    }
                    finally { dbapi.CloseConnection(); }
                }
                //DispatchNotification
                await DispatchNotificationAsync(null, new WorkerNotificationData()
                {
                    NotificationName = "Notification.BackgroundJob",
                    Message = $"Reseteo cuentas de SOS del suscriptor: {targetTenant.Name} finalizado exitosamente.",
                    TenantId = 0,
                    UserIds = new long[] { _userIdentifier.UserId },
                    Severity = NotificationSeverity.Success
                });
            }
            catch(Exception ex)
            {
                // Wraps any failure, including one from GetDbConnection, with a message naming the
                // tenant.
                throw new PeltafenComplianceException($"El reseteo de cuentas de SOS del suscriptor: {targetTenant.Name} falló.", GetType().FullName + ".SosResetAccountStoreAsync", ex);
            }
            finally
            {
                TaskLogger("SosResetAccountStoreAsync - END", LogSeverity.Info);
            }
        }
        /// <summary>
        /// Clears a tenant's SOS operational data in a fixed order: alert-side tables, cases,
        /// attachments with their binary objects, rule records, columns and rules, alert workflows,
        /// alerts, the Case and Alert numerator rows, each operation family with its Deletion table
        /// first, accumulators, accumulator start times and capture control rows. Sos.Cuenta and
        /// Sos.CuentaPerson are left to SosResetAccountStoreAsync.
        /// </summary>
        private async Task SosResetOperationalStoreAsync(JobArgs args)
        {
            TaskLogger("SosResetOperationalStoreAsync - START", LogSeverity.Info);

            int targetTenantId = 0;
            // A missing or non-positive TargetTenantId throws outside the try and is reported
            // through the generic argument message.
            if (!int.TryParse(args.Args.FirstOrDefault(x => x.Name == TargetTenantIdArgName)?.Value ?? "", out targetTenantId) || targetTenantId <= 0)
                throw new ArgumentException("SosResetOperationalStore requiere Id de suscriptor");
            _tenantId = targetTenantId;

            var targetTenant = GetTenant(targetTenantId);

            try
            {
                // The tenant-scoped unit of work serves the EF reads of alert attachment binary
                // object ids and alert workflow instance ids. The raw SQL runs on the tenant
                // connection.
                using (var dbapi = new SqlServerApi(GetDbConnection(targetTenant)))
                using (var uow = UnitOfWorkManager.Begin())
                using (UnitOfWorkManager.Current.SetTenantId(targetTenant.Id))
                using (var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                {
                    try
                    {
                        dbapi.OpenConnection();
                        //Sos.AlertSystemLog
                        TaskLogger("SosResetOperationalStoreAsync - Reseting Sos.AlertSystemLog.", LogSeverity.Info);
                        // Sos.AlertSystemLog and Sos.AlertOriginOperation are cleared well before
                        // Sos.Alert further down.
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Sos].[AlertSystemLog] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Sos].[AlertSystemLog] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Sos.AlertOriginOperation
                        TaskLogger("SosResetOperationalStoreAsync - Reseting Sos.AlertOriginOperation.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Sos].[AlertOriginOperation] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Sos].[AlertOriginOperation] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Sos.Case
                        TaskLogger("SosResetOperationalStoreAsync - Reseting Sos.Case.", LogSeverity.Info);
                        // Cases are deleted before alerts, and their numerator row is deleted
                        // further down.
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Sos].[Case] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Sos].[Case] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Sos.AlertAttachment
                        TaskLogger("SosResetOperationalStoreAsync - Reseting Sos.AlertAttachment.", LogSeverity.Info);
                        // Attachment binary object ids are read before the Sos.AlertAttachment
                        // rows are deleted, as in the other resets.
                        var alertAttachmentsBinaryObjects = cntx.SosAlertAttachment
                            .AsNoTracking()
                            .Where(x => x.TenantId == targetTenant.Id)
                            .Select(x => x.BinaryObjectId)
                            .ToArray();
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Sos].[AlertAttachment] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Sos].[AlertAttachment] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        // The binary objects are deleted after their attachment rows, one at a
                        // time, and per-id failures are ignored.
                        if (alertAttachmentsBinaryObjects.Length > 0)
                        {
                            TaskLogger("SosResetOperationalStoreAsync - Reseting alert attachments binary objects.", LogSeverity.Info);
                            using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                            {
                                cmdv.CommandText = $"DELETE FROM [dbo].[AppBinaryObjects] WHERE [Id] = @p_Id_0";
                                cmdv.Parameters.Add(new SqlParameter("@p_Id_0", SqlDbType.UniqueIdentifier));
                                for (int i = 0; i < alertAttachmentsBinaryObjects.Length; i++)
                                {
                                    cmdv.Parameters[0].Value = alertAttachmentsBinaryObjects[i];
                                    try
                                    {
                                        dbapi.ExecuteNonQuery(cmdv);
                                    }
                                    catch { }
                                }
                            }
                            alertAttachmentsBinaryObjects = null;
                        }
                        //Sos.AlertOriginRuleRecord
                        TaskLogger("SosResetOperationalStoreAsync - Reseting Sos.AlertOriginRuleRecord.", LogSeverity.Info);
                        // Sos.AlertOriginRuleRecord and Sos.AlertOriginRuleColumn are cleared
                        // before Sos.AlertOriginRule.
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Sos].[AlertOriginRuleRecord] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Sos].[AlertOriginRuleRecord] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Sos.AlertOriginRuleColumn
                        TaskLogger("SosResetOperationalStoreAsync - Reseting Sos.AlertOriginRuleColumn.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Sos].[AlertOriginRuleColumn] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Sos].[AlertOriginRuleColumn] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Sos.AlertOriginRule
                        TaskLogger("SosResetOperationalStoreAsync - Reseting Sos.AlertOriginRule.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Sos].[AlertOriginRule] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Sos].[AlertOriginRule] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Sos.AlertClobData
                        TaskLogger("SosResetOperationalStoreAsync - Reseting Sos.AlertClobData.", LogSeverity.Info);
                        // Sos.AlertClobData is the last alert-side table cleared before the
                        // workflow instances and the alert rows.
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Sos].[AlertClobData] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Sos].[AlertClobData] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Sos.Alert
                        TaskLogger("SosResetOperationalStoreAsync - Reseting Sos.Alert.", LogSeverity.Info);

                        //Workflows reset
                        ResetWorkflowInstances(
                            dbapi, cntx.SosAlert
                                .AsNoTracking()
                                .Where(x => x.TenantId == targetTenant.Id && x.WorkflowInstanceId != null)
                                .Select(x => x.WorkflowInstanceId)
                                .ToArray());

                        // The workflow instances referenced by alerts were removed just above,
                        // from ids read while the alerts still existed. Now the alert rows
                        // themselves are deleted in batches.
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Sos].[Alert] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Sos].[Alert] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Numerators for Case and Alert
                        TaskLogger("SosResetOperationalStoreAsync - Reseting numerators", LogSeverity.Info);
                        // Not batched: each statement removes the numerator rows for one key. Keys
                        // are built from the tenant id, so tenant 7 yields 'Sos.Case@7' and
                        // 'Sos.Alert@7', and the TenantId column must match as well.
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"DELETE FROM [Commons].[Numerator] WHERE [Id] = 'Sos.Case@{targetTenant.Id}' AND [TenantId] = {targetTenant.Id}";
                            dbapi.ExecuteNonQuery(cmdv);
                            // The same command is reused by replacing CommandText. It has no
                            // parameters, so nothing else needs resetting between the two runs.
                            cmdv.CommandText = $"DELETE FROM [Commons].[Numerator] WHERE [Id] = 'Sos.Alert@{targetTenant.Id}' AND [TenantId] = {targetTenant.Id}";
                            dbapi.ExecuteNonQuery(cmdv);
                        }
                        //Sos.AlycOperacionDeletion
                        TaskLogger("SosResetOperationalStoreAsync - Reseting Sos.AlycOperacionDeletion.", LogSeverity.Info);
                        // In each operation family the Deletion table is cleared before the
                        // matching operation table, in the order Alyc, Banking, Concesionarios,
                        // Cva, Psp and Sgr.
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Sos].[AlycOperacionDeletion] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Sos].[AlycOperacionDeletion] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Sos.AlycOperacion
                        TaskLogger("SosResetOperationalStoreAsync - Reseting Sos.AlycOperacion.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Sos].[AlycOperacion] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Sos].[AlycOperacion] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Sos.AlycBoleto
                        TaskLogger("SosResetOperationalStoreAsync - Reseting Sos.AlycBoleto.", LogSeverity.Info);
                        // Sos.AlycBoleto rows follow the Alyc operations and come before the
                        // Banking family.
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Sos].[AlycBoleto] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Sos].[AlycBoleto] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Sos.BankingOperacionDeletion
                        TaskLogger("SosResetOperationalStoreAsync - Reseting Sos.BankingOperacionDeletion.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Sos].[BankingOperacionDeletion] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Sos].[BankingOperacionDeletion] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Sos.BankingOperacion
                        TaskLogger("SosResetOperationalStoreAsync - Reseting Sos.BankingOperacion.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Sos].[BankingOperacion] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Sos].[BankingOperacion] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Sos.ConcesionariosOperacionDeletion
                        TaskLogger("SosResetOperationalStoreAsync - Reseting Sos.ConcesionariosOperacionDeletion.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Sos].[ConcesionariosOperacionDeletion] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Sos].[ConcesionariosOperacionDeletion] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Sos.ConcesionariosOperacion
                        TaskLogger("SosResetOperationalStoreAsync - Reseting Sos.ConcesionariosOperacion.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Sos].[ConcesionariosOperacion] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Sos].[ConcesionariosOperacion] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Sos.CvaOperacionDeletion
                        TaskLogger("SosResetOperationalStoreAsync - Reseting Sos.CvaOperacionDeletion.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Sos].[CvaOperacionDeletion] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Sos].[CvaOperacionDeletion] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Sos.CvaOperacion
                        TaskLogger("SosResetOperationalStoreAsync - Reseting Sos.CvaOperacion.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Sos].[CvaOperacion] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Sos].[CvaOperacion] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Sos.PspOperacionDeletion
                        TaskLogger("SosResetOperationalStoreAsync - Reseting Sos.PspOperacionDeletion.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Sos].[PspOperacionDeletion] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Sos].[PspOperacionDeletion] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Sos.PspOperacion
                        TaskLogger("SosResetOperationalStoreAsync - Reseting Sos.PspOperacion.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Sos].[PspOperacion] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Sos].[PspOperacion] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Sos.SgrOperacionDeletion
                        TaskLogger("SosResetOperationalStoreAsync - Reseting Sos.SgrOperacionDeletion.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Sos].[SgrOperacionDeletion] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Sos].[SgrOperacionDeletion] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Sos.SgrOperacion
                        TaskLogger("SosResetOperationalStoreAsync - Reseting Sos.SgrOperacion.", LogSeverity.Info);
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Sos].[SgrOperacion] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Sos].[SgrOperacion] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Sos.Acumulator
                        TaskLogger("SosResetOperationalStoreAsync - Reseting Sos.Acumulator.", LogSeverity.Info);
                        // Accumulator rows are deleted. Their configurations are kept, and the
                        // next step only clears their start time.
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Sos].[Acumulator] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Sos].[Acumulator] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                        //Sos.AcumulatorConfiguration.StartedOnUtc cleanup
                        TaskLogger("SosResetOperationalStoreAsync - Reseting Sos.AcumulatorConfiguration StartedOnUtc.", LogSeverity.Info);
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            // A single unbatched UPDATE that sets StartedOnUtc to NULL on every
                            // configuration row of the tenant, however many there are.
                            cmd.CommandText = $"UPDATE [Sos].[AcumulatorConfiguration] SET [StartedOnUtc] = NULL WHERE [TenantId] = {targetTenant.Id}";
                            dbapi.ExecuteNonQuery(cmd);
                        }
                        //Sos.CaptureBusinessRulesProcessControl
                        TaskLogger("SosResetOperationalStoreAsync - Reseting Sos.CaptureBusinessRulesProcessControl.", LogSeverity.Info);
                        // Last table of this reset.
                        using (var cmdv = dbapi.CreateCommand(CommandType.Text))
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmdv.CommandText = $"SELECT COUNT(1) FROM [Sos].[CaptureBusinessRulesProcessControl] WHERE [TenantId] = {targetTenant.Id}";
                            cmd.CommandText = $"DELETE TOP({BatchSize}) FROM [Sos].[CaptureBusinessRulesProcessControl] WHERE [TenantId] = {targetTenant.Id}";
                            while (dbapi.ExecuteCountStatement(cmdv) > 0)
                                dbapi.ExecuteNonQuery(cmd);
                        }
                    }
                    finally { dbapi.CloseConnection(); }
                    // Completes the unit of work used for the attachment and alert workflow reads.
                    // The success notification is sent only after this returns.
                    uow.Complete();
                }
                //DispatchNotification
                await DispatchNotificationAsync(null, new WorkerNotificationData()
                {
                    NotificationName = "Notification.BackgroundJob",
                    Message = $"Reseteo operacional de SOS del suscriptor: {targetTenant.Name} finalizado exitosamente.",
                    TenantId = 0,
                    UserIds = new long[] { _userIdentifier.UserId },
                    Severity = NotificationSeverity.Success
                });
            }
            catch (Exception ex)
            {
                // Wraps any failure with the tenant name and method path, including a failing
                // success notification, since the dispatch is inside this try.
                throw new PeltafenComplianceException($"El reseteo de operacional de SOS del suscriptor: {targetTenant.Name} falló.", GetType().FullName + ".SosResetOperationalStoreAsync", ex);
            }
            finally
            {
                // Logs END on success and on a wrapped failure. When the tenant-id check throws
                // before the try, only START is logged.
                TaskLogger("SosResetOperationalStoreAsync - END", LogSeverity.Info);
            }
        }
    }
}
