/*
 * Generates SOS alerts for every non-deleted customer of one tenant, driven by a stored schedule
 * configuration. ExecuteAsync reads the job arguments, loads the configuration and its enabled
 * alert configurations, and flags the configuration as running. ExecuteProcessAsync then streams
 * customer ids and runs every loaded alert against each customer through AlertGenerationService,
 * giving each customer its own connection and unit of work. Workflow-start failures reported by
 * the service through a callback are collected and written to a downloadable text report with a
 * warning notification. Fields set early (tenant, execution, user, configuration, alerts) are read
 * by later steps, so the call order in ExecuteAsync must be kept.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.Logging;
using Abp.MultiTenancy;
using Abp.Timing;
using Abp.Notifications;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.Storage;
using Peltafen.Compliance.Notifications.Dto;
using System.Data.Common;
using System.Data;
using Abp.ObjectMapping;


namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// Marks the job as running on the tenant side of the multi-tenancy split, matching the
    /// tenant-scoped queries and units of work used throughout.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class AlertGenerationAsyncBackgroundJob : AgentAsyncBackgroundJobBase<JobArgs>, ITransientDependency
    {
        /// <summary>
        /// Used as a prefix in log lines, including the performance and failure messages.
        /// </summary>
        public const string TaskName = "Sos.AlertGenerationBackgroundJob";
        /// <summary>
        /// ProcessArguments looks up the argument names below in args.Args by exact, case-sensitive
        /// match on Name.
        /// </summary>
        public const string RecurringJobIdArgName = "RecurringJobId";
        public const string ConfigurationIdArgName = "ConfigurationId";

        
        private readonly IBinaryObjectManager _binaryObjectManager;
        private readonly IObjectMapper _objectMapper;

        /// <summary>
        /// Set by ProcessArguments and read only when the tenant lookup fails, to remove the
        /// Hangfire recurring job with this id.
        /// </summary>
        private string _recurringJobId;
        /// <summary>
        /// Parsed from the ConfigurationId argument and used in every query for the schedule
        /// configuration, always together with the tenant id.
        /// </summary>
        private long _configurationId;

        /// <summary>
        /// Loaded without change tracking, so IsRunning here is the value read at load time; the
        /// running flag is written through a fresh tracked query in MarkAsRunningAsync and
        /// MarkAsFinishedAsync.
        /// </summary>
        private SosAlertScheduleConfiguration _config;
        /// <summary>
        /// Enabled alert configurations mapped to DTOs, in the order their ids appear in the
        /// serialized list; each customer is processed against all of them in that order.
        /// </summary>
        private List<SosAlertConfigurationDto> _alerts;
        /// <summary>
        /// Created in ExecuteProcessAsync only when at least one customer exists, so it stays null
        /// for an empty tenant and the callers check for null before reading Count.
        /// </summary>
        private ConcurrentBag<string> _startWorkflowFailedMessages;

        private readonly ParallelOptions parallelOptions = new()
        {
            MaxDegreeOfParallelism = Convert.ToInt32(Math.Ceiling(Environment.ProcessorCount * 0.75 * 2.0))  
        };

        public AlertGenerationAsyncBackgroundJob(
            IBinaryObjectManager binaryObjectManager,
            IObjectMapper objectMapper)
        {
            // Makes the L(...) lookups in this class resolve keys from the "Sos" source; LS(...)
            // is used where a key lives in "Globals".
            LocalizationSourceName = "Sos";
            _binaryObjectManager = binaryObjectManager;
            _objectMapper = objectMapper;
        }

        #region Helper methods
        /// <summary>
        /// Gives the denominator for progress reporting, and a zero result makes
        /// ExecuteProcessAsync return before creating the service. The count comes from a separate
        /// query from the one EnumerateElements runs, so rows added or deleted in between can make
        /// the processed count differ from this total.
        /// </summary>
        private int CountItemsToProcess()
        {
            TaskLogger("CountItemsToProcess - START", LogSeverity.Info);
            try
            {
                using (SqlServerApi api = new SqlServerApi(GetDbConnection(_tenant)))
                {
                    using (DbCommand cmd = api.CreateCommand(CommandType.Text))
                    {
                        cmd.CommandText = @"SELECT COUNT(1) FROM [People].[Customer]
                                         where [TenantId] = @p_TenantId_0
                                           and [IsDeleted] = 0";
                        // The tenant id is passed as a typed int parameter rather than
                        // concatenated into the SQL text.
                        cmd.Parameters.Add(new SqlParameter("@p_TenantId_0", SqlDbType.Int) { Value = _tenantId });

                        TaskLogger(cmd, "Counting customers...");

                        Stopwatch sw = Stopwatch.StartNew();
                        int cnt = api.ExecuteCountStatement(cmd);
                        sw.Stop();
                        TaskLogger($"[PERF] - {TaskName} - CountItemsToProcess - Took: {sw.ElapsedMilliseconds} ms.");
                        return cnt;
                    }
                }
            }
            finally
            {
                TaskLogger("CountItemsToProcess - END", LogSeverity.Info);
            }
        }


        /// <summary>
        /// One customer row from EnumerateElements; the two company ids are nullable because the
        /// query can return NULL for them.
        /// </summary>
        class ItemId
        {
            public long PersonId { get; set; }

            public int? EmpresaPersonaId { get; set; }

            public int? SucursalPersonaId { get; set; }
        }

        /// <summary>
        /// Iterator method: the connection is opened only when the caller starts enumerating and
        /// stays open with the reader while the caller's loop runs. The finally block runs when
        /// enumeration ends or when the caller's foreach is disposed early, for example by an
        /// exception. Because ExecuteProcessAsync opens another connection per row, two connections
        /// are open at once during processing.
        /// </summary>
        private IEnumerable<ItemId> EnumerateElements()
        {
            using (SqlConnection connection = GetDbConnection(_tenant))
            {
                using (SqlCommand cmd = connection.CreateCommand())
                {
                    try
                    {
                        cmd.CommandType = CommandType.Text;
                        // The coalesce prefers EmpresaTransId over EmpresaId: with EmpresaTransId
                        // NULL and EmpresaId 7 the second column reads 7, and with both NULL it
                        // reads NULL.
                        cmd.CommandText = @"select [a].[PersonId]
                                                 , coalesce([b].[EmpresaTransId], [b].[EmpresaId])
                                                 , [b].[SucursalTransId]
                                              from [People].[Customer] [a]
                                                   inner join [People].[Person] [b] on [b].[Id] = [a].[PersonId]
                                             where [a].[TenantId] = @tid
                                               and [a].[IsDeleted] = 0";
                        cmd.Parameters.Add( new SqlParameter("@tid", SqlDbType.Int) { Value = _tenantId } );

                        connection.Open();
                        cmd.Connection = connection;
                        using (IDataReader r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                // GetInt64 and GetInt32 expect bigint and int columns; IsDBNull
                                // maps a NULL in columns 1 and 2 to a null property instead of
                                // throwing.
                                yield return new ItemId ()
                                {
                                    PersonId = r.GetInt64(0),
                                    EmpresaPersonaId = r.IsDBNull(1) ? null : r.GetInt32(1),
                                    SucursalPersonaId = r.IsDBNull(2) ? null : r.GetInt32(2)
                                };
                            }
                        }

                        cmd.Connection = null;
                    }
                    finally
                    {
                        // Also runs when the iterator is disposed mid-loop, so a failing customer
                        // in ExecuteProcessAsync still releases this connection.
                        connection.Close();
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Order matters. Arguments are parsed first so the tenant and execution are known for
        /// status updates. The IsRunning guard then runs before the configuration is marked as
        /// running, and the finally block clears the flag once this run has set it.
        /// </summary>
        public override async Task ExecuteAsync(JobArgs args)
        {
            // Thrown before the try block, so this ArgumentNullException is not handled by the
            // ArgumentException catch below and no status or notification is written for it.
            if (args == null)
            {
                throw new ArgumentNullException(nameof(args));
            }

            // Measures the whole run, including failed and cancelled runs, and is logged in the
            // finally block.
            Stopwatch sw = Stopwatch.StartNew();
            bool markedAsRunning = false;
            try
            {
                // Throws ArgumentException for bad arguments; at that point the fields after the
                // failing check are still unset, so the ArgumentException handler guards both its
                // status write and its notification.
                ProcessArguments(args);
                await StatusService.SetExecutionExecutingAsync(_tenantId, _executionId);

                await LoadAndValidateConfigurationAsync();
                // The rejection is a PeltafenComplianceException, so such a run ends Failed with
                // an Error notification, and markedAsRunning stays false.
                if (_config.IsRunning)
                {
                    throw new PeltafenComplianceException(L("AlertGenerationBackgroundJob.Msg.CancelledAlreadyRunning", _config.Name));
                }

                await MarkAsRunningAsync();
                markedAsRunning = true;

                // Processes all customers; an exception from any customer aborts the whole run and
                // lands in one of the handlers below.
                await ExecuteProcessAsync();

                await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Finished);

                // The bag is null when there were no customers, so an empty tenant reports
                // success.
                if (_startWorkflowFailedMessages != null 
                 && _startWorkflowFailedMessages.Count > 0)
                {
                    // Sent in addition to the report notification already dispatched by
                    // ExecuteProcessAsync, which carries the download link.
                    await DispatchNotificationAsync(
                        _tenant,
                        new WorkerNotificationData
                        {
                            NotificationName = "Notification.BackgroundJob",
                            Message = L("AlertGenerationBackgroundJob.Msg.Warnings", _config.Name),
                            TenantId = _tenantId,
                            UserIds = new long[] { _userIdentifier.UserId },
                            Severity = NotificationSeverity.Warn
                        });
                }
                else
                {
                    await DispatchNotificationAsync(
                        _tenant,
                        new WorkerNotificationData
                        {
                            NotificationName = "Notification.BackgroundJob",
                            Message = L("AlertGenerationBackgroundJob.Msg.Success", _config.Name),
                            TenantId = _tenantId,
                            UserIds = new long[] { _userIdentifier.UserId },
                            Severity = NotificationSeverity.Success
                        });
                }
            }
            catch (ValidationException valex)
            {
                TaskLogger($"{TaskName} failed with ValidationException", valex, LogSeverity.Error);
                // ValidationException comes from a missing configuration or a configuration
                // without enabled alerts, and its message is shown to the user directly with Warn
                // severity.
                await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, valex.Message);

                await DispatchNotificationAsync(
                    _tenant,
                    new WorkerNotificationData
                    {
                        NotificationName = "Notification.BackgroundJob",
                        Message = valex.Message,
                        TenantId = _tenantId,
                        UserIds = new long[] { _userIdentifier.UserId },
                        Severity = NotificationSeverity.Warn
                    });
            }
            catch (PeltafenComplianceException wsex)
            {
                TaskLogger($"{TaskName} failed with PeltafenComplianceException", wsex, LogSeverity.Error);
                // Covers the already-running rejection above; the exception message is shown as-is
                // with Error severity.
                await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, wsex.Message);

                await DispatchNotificationAsync(
                    _tenant,
                    new WorkerNotificationData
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
                TaskLogger($"{TaskName} cancelled as user requested", LogSeverity.Warn);
                // Cancellation is recorded as Cancelled rather than Failed, and the message joins
                // a text from the "Sos" source with one from "Globals".
                await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Cancelled);

                string message = $"{L("AlertGenerationBackgroundJob.FriendlyName")}: {LS("Globals", "Msg.BackgroundJobCancelled")}";
                await DispatchNotificationAsync(
                    _tenant,
                    new WorkerNotificationData
                    {
                        NotificationName = "Notification.BackgroundJob",
                        Message = message,
                        TenantId = _tenantId,
                        UserIds = new long[] { _userIdentifier.UserId },
                        Severity = NotificationSeverity.Warn
                    });
            }
            catch (ArgumentException argex)
            {
                TaskLogger($"{TaskName} failed with ArgumentException", argex, LogSeverity.Error);
                try
                {
                    // The status write is wrapped because the tenant or execution id may be unset
                    // when argument parsing failed, and a failure here is only logged so the
                    // notification step still runs.
                    await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, argex.Message);
                }
                catch (Exception ex)
                {
                    TaskLogger($"{TaskName} failed to register state", ex, LogSeverity.Error);
                }

                string message = LS("Globals", "Msg.BackgroundJobFailedWithArgumentException");
                // _userIdentifier is null when the failing check came before the user was read, so
                // the notification is skipped in that case.
                if (_userIdentifier != null)
                await DispatchNotificationAsync(
                    _tenant,
                    new WorkerNotificationData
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
                TaskLogger($"{TaskName} failed", ex, LogSeverity.Error);
                try
                {
                    // A failure to record the state is only logged so that the notification below
                    // is still attempted.
                    await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, ex.Message);
                }
                catch (Exception exs)
                {
                    TaskLogger($"{TaskName} failed to register state", exs, LogSeverity.Error);
                }

                // Sends a fixed localized text with Fatal severity instead of the raw exception
                // message, which goes to the log and the execution status.
                await DispatchNotificationAsync(
                    _tenant,
                    new WorkerNotificationData
                    {
                        NotificationName = "Notification.BackgroundJob",
                        Message = L("AlertGenerationBackgroundJob.Msg.Failed"),
                        TenantId = _tenantId,
                        UserIds = new long[] { _userIdentifier.UserId },
                        Severity = NotificationSeverity.Fatal
                    });
            }
            finally
            {
                // The flag is cleared only when this run set it, so a rejected run leaves the
                // IsRunning flag of the active run untouched.
                if (markedAsRunning)
                {
                    // Runs after the final state and notification are recorded, and also stamps
                    // the last execution id and time on the configuration.
                    await MarkAsFinishedAsync();
                }
                sw.Stop();
                // Components are printed without zero padding, so 2 minutes and 5.037 seconds is
                // logged as "0.0:2:5.37".
                TaskLogger(
                    $"Process completed: {sw.Elapsed.Days}.{sw.Elapsed.Hours}:{sw.Elapsed.Minutes}:{sw.Elapsed.Seconds}.{sw.Elapsed.Milliseconds}",
                    LogSeverity.Info);
            }
        }

        /// <summary>
        /// Counts customers, resolves the service, then loops customer by customer, running every
        /// loaded alert for each. Progress is written to the execution status at each new multiple
        /// of ten percent and once more at the end. Collected workflow-start failures produce a
        /// report only after the service has been released.
        /// </summary>
        private async Task ExecuteProcessAsync()
        {
            int percent;
            // Remembers the last percentage reported, so each ten-percent step is logged and
            // written only once.
            int lastPercent = 0;
            TaskLogger("ExecuteProcessAsync - START", LogSeverity.Info);
            try
            {
                int totalNum = CountItemsToProcess();
                TaskLogger($"ExecuteProcessAsync - Processing: {totalNum} items", LogSeverity.Info);

                if (totalNum == 0)
                {
                    // Returns before the service and the failure bag exist, so nothing is resolved
                    // or released for an empty tenant.
                    return;
                }

                _startWorkflowFailedMessages = new();

                // The anonymous object's property names are matched to the service's constructor
                // parameter names, so they must keep exactly these spellings; the resolved
                // instance is released in the finally block below.
                var service = IocManager.Instance.Resolve<AlertGenerationService>(new
                {
                    tenantId = _tenantId,
                    userId = _userIdentifier.UserId,
                    executionId = _executionId,
                });
                // The callback adds one localized line per failed workflow start, built from the
                // alert number, the alert configuration name and the validation message, and
                // leaves the loop running.
                service.Notifications = new AlertGenerationServiceNotifications
                {
                    StartWorkflowFailed = (SosAlertConfigurationDto config, SosAlert alert, ValidationException valex) =>
                    {
                        _startWorkflowFailedMessages.Add(
                            L("CaptureBackgroundJob.Msg.StartWorkflowFailed", alert.AlertNo, config.Name, valex.Message));
                    }
                };

                try 
                { 
                    int processedNum = 0;

                    // Each customer gets its own SqlServerApi connection and unit of work, scoped
                    // to the tenant with SetTenantId.
                    foreach (var idsItem in EnumerateElements())
                    { 
                        // Use the API directly for higher performance instead of entity API
                        using (SqlServerApi api = new SqlServerApi(GetDbConnection(_tenant)))
                        {
                            using (var uow = UnitOfWorkManager.Begin())
                            using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                            {
                                try
                                {
                                    api.OpenConnection();
                                    Stopwatch sw = Stopwatch.StartNew();
                                    try
                                    {
                                        // Alerts run in the order of _alerts; the two trailing
                                        // arguments are always null in this job.
                                        for (int i = 0; i < _alerts.Count; i++)
                                        {
                                            service.ExecuteAlertGenerationProcess(
                                                api,
                                                _alerts[i],
                                                idsItem.PersonId,
                                                idsItem.EmpresaPersonaId,
                                                idsItem.SucursalPersonaId,
                                                null,
                                                null);
                                        }

                                        // Because any failure rethrows and ends the loop,
                                        // processedNum equals the number of customers fully
                                        // processed so far.
                                        processedNum++;
                                        percent = ComputePercentage(processedNum, totalNum);
                                        // Only values that are multiples of ten and above the last
                                        // report count: if ComputePercentage returns 33, 67 and
                                        // 100 for three customers, only 100 is reported inside the
                                        // loop.
                                        if (percent > lastPercent && (percent % 10) == 0)
                                        {
                                            lastPercent = percent;
                                            TaskLogger($"ExecuteProcessAsync - Processed: {percent}% ({processedNum}/{totalNum}).", LogSeverity.Info);
                                            StatusService.SetExecutionStatusText(
                                                _tenantId,
                                                _executionId,
                                                L("AlertGenerationBackgroundJob.Status.Processed", percent, processedNum, totalNum));
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Logs the failing person id, then rethrows so
                                        // ExecuteAsync decides the final state; the remaining
                                        // customers are not processed.
                                        TaskLogger($"BusinessProcess1 failed for person: {idsItem.PersonId}", ex, LogSeverity.Error);
                                        throw;
                                    }
                                    finally
                                    {
                                        sw.Stop();
                                        // Written at Warn level for every customer, whether it
                                        // succeeded or failed.
                                        TaskLogger($"[PERF] BusinessProc1 for person: {idsItem.PersonId} took: {sw.ElapsedMilliseconds} ms", LogSeverity.Warn);
                                    }
                                }
                                finally
                                {
                                    // Closes this customer's connection even when the alert
                                    // process threw.
                                    api.CloseConnection();
                                }
                            } // using UoW
                        } // using api
                    } // recsets

                    // Reports 100% after the loop regardless of what the last in-loop report
                    // showed.
                    TaskLogger("ExecuteProcessAsync - Processed: 100%.", LogSeverity.Info);
                    await StatusService.SetExecutionStatusTextAsync(
                        _tenantId,
                        _executionId,
                        L("AlertGenerationBackgroundJob.Status.Processed", 100, processedNum, totalNum));
                }
                finally
                {
                    // Releases the transient service resolved above, on success and on failure
                    // alike.
                    IocManager.Instance.Release(service);
                }

                // The report is built only when at least one workflow start failed, after all
                // customers have been processed.
                if (_startWorkflowFailedMessages != null 
                 && _startWorkflowFailedMessages.Count > 0)
                {
                    await GenerateErrorReportFileAndSendNotificationAsync(
                        "AlertGenerationBackgroundJob.Msg.Warnings.StartWorkflowFailed", 
                        _startWorkflowFailedMessages);
                }
            }
            finally 
            {
                TaskLogger("ExecuteProcessAsync - END", LogSeverity.Info);
            }
        }

        /// <summary>
        /// Builds a plain-text report: a title between two '=' lines of the same length, an errors
        /// label and one numbered line per message. It stores the bytes as a BinaryObject tagged
        /// with the execution id, completes the unit of work, and sends a Warn notification whose
        /// download link points to the stored object.
        /// </summary>
        private async Task GenerateErrorReportFileAndSendNotificationAsync(string message, ConcurrentBag<string> messages)
        {
            TaskLogger("GenerateErrorReportFileAndSendNotificationAsync - START", LogSeverity.Info);
            try
            {
                int num = 0;
                string reportTitle = L(message);
                // A title of 12 characters gets a line of 12 '=' characters above and below it.
                string reportTitleLine = new string('=', reportTitle.Length);

                using (var ms = new MemoryStream())
                {
                    using (var writer = new StreamWriter(ms))
                    {
                        using (var uow = UnitOfWorkManager.Begin())
                        using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                        {
                            writer.WriteLine(reportTitleLine);
                            writer.WriteLine(reportTitle);
                            writer.WriteLine(reportTitleLine);
                            writer.WriteLine();

                            writer.WriteLine(LS("Globals", "Lbl.Errors"));
                            // ToArray takes a snapshot of the bag; ConcurrentBag does not keep
                            // insertion order, so the numbering need not match the order in which
                            // failures happened.
                            var messagesList = messages.ToArray();
                            foreach (var m in messagesList)
                            {
                                // Pre-increment numbers lines from 1; only the exact
                                // Environment.NewLine sequence is replaced, so a message with "a"
                                // + NewLine + "b" becomes "a b".
                                writer.WriteLine($"  {++num} {m.Replace(Environment.NewLine, " ")}");
                            }
                            // StreamWriter buffers its output, so it must be flushed before the
                            // stream's bytes are read; ms.ToArray copies the whole buffer
                            // regardless of Position.
                            await writer.FlushAsync();
                            ms.Position = 0;

                            // Ties the stored file to this execution through the TASKSTATUS
                            // prefix.
                            string description = $"TASKSTATUS={_executionId}|SOS alert generation error report";

                            // The expiry is counted from midnight of the current day, not from the
                            // moment the report is written.
                            var binobj = new BinaryObject(
                                _tenantId,
                                ms.ToArray(),
                                description,
                                Clock.Now.Date.Add(AppConsts.NotificationAttachmentExpiration));
                            await _binaryObjectManager.SaveAsync(binobj);

                            // The object is committed before the link is built and sent, so the
                            // notification refers to a saved file.
                            await uow.CompleteAsync();

                            // The id and the display name are URL-escaped because they are placed
                            // into the query string of a relative download link.
                            string fileIdStr = Uri.EscapeDataString(binobj.Id.ToString());
                            string displayNameStr = Uri.EscapeDataString("SOS Alert Generation Error Report.txt");
                            string downloadUrl = $"/File/DownloadBinaryFile?id={fileIdStr}&contentType=application/octect-stream&fileName={displayNameStr}";

                            await DispatchNotificationAsync(
                                _tenant,
                                new WorkerNotificationData
                                {
                                    NotificationName = "Notification.BackgroundJob",
                                    Message = reportTitle,
                                    TenantId = _tenantId,
                                    UserIds = new long[] { _userIdentifier.UserId },
                                    Severity = NotificationSeverity.Warn,
                                    DownloadUrl = downloadUrl
                                });
                        } // using UoW
                    } // writer
                } // ms
            }
            finally
            {
                TaskLogger("GenerateErrorReportFileAndSendNotificationAsync - END", LogSeverity.Info);
            }
        }

        #region Task status update helpers
        /// <summary>
        /// Fills _config and _alerts for the tenant. The alert ids come from JSON stored on the
        /// configuration, with an empty array as fallback; each id is fetched separately, and
        /// missing or disabled entries are skipped. For ids [4, 9, 12] with 9 disabled and 12
        /// missing, _alerts ends with one DTO; if none remain, a ValidationException stops the run
        /// before it is marked as running.
        /// </summary>
        private async Task LoadAndValidateConfigurationAsync()
        {
            TaskLogger("LoadAndValidateConfigurationAsync - START", LogSeverity.Info);
            try
            {
                using (var uow = UnitOfWorkManager.Begin())
                using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                using (var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                {
                    try
                    {
                        // Get and validate configuration
                        _config = await cntx.SosAlertScheduleConfiguration
                                                .AsNoTracking()
                                                .FirstOrDefaultAsync(x =>
                                                        x.Id == _configurationId
                                                     && x.TenantId == _tenantId);

                        if (_config == null)
                        {
                            throw new ValidationException(L("AlertGenerationBackgroundJob.Val.ConfigurationNotFound", _configurationId));
                        }
                        long[] alertIds = _config.SerializedAlertConfigurations.DeserializeFromJson<long[]>(Array.Empty<long>());
                        if (alertIds.Length == 0)
                        {
                            throw new ValidationException(L("AlertGenerationBackgroundJob.Val.NoAlertsConfiguratons", _config.Name));
                        }
                        _alerts = new(alertIds.Length);
                        for (int i = 0; i < alertIds.Length; i++)
                        {
                            // One query per id, scoped to the tenant, so an id belonging to
                            // another tenant counts as missing.
                            var alertConfig = await cntx.SosAlertConfiguration
                                                    .AsNoTracking()
                                                    .FirstOrDefaultAsync(x =>
                                                        x.Id == alertIds[i]
                                                     && x.TenantId == _tenantId);
                            if (alertConfig is not null && alertConfig.IsEnabled)
                            {
                                _alerts.Add(_objectMapper.Map<SosAlertConfigurationDto>(alertConfig));
                            }
                        }

                        if (_alerts.Count == 0)
                        {
                            throw new ValidationException(L("AlertGenerationBackgroundJob.Val.NoAlertsConfiguratons", _config.Name));
                        }
                    }
                    finally
                    {
                        // The unit of work is completed on both the success and the
                        // validation-failure path; this method only reads.
                        await uow.CompleteAsync();
                    }
                } // using UoW
            }
            finally
            {
                TaskLogger("LoadAndValidateConfigurationAsync - END", LogSeverity.Info);
            }
        }

        /// <summary>
        /// Uses a tracked query, unlike the load step, so the changes below are saved. It throws
        /// ValidationException if the configuration was deleted during the run, and because it is
        /// called from ExecuteAsync's finally block that exception would leave ExecuteAsync.
        /// </summary>
        private async Task MarkAsFinishedAsync()
        {
            TaskLogger("MarkAsFinishedAsync - START", LogSeverity.Info);
            try 
            {
                using (var uow = UnitOfWorkManager.Begin())
                using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                using (var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                {
                    try
                    {
                        var cfg = await cntx.SosAlertScheduleConfiguration
                                            .FirstOrDefaultAsync(x =>
                                                    x.Id == _configurationId
                                                 && x.TenantId == _tenantId);

                        if (cfg == null)
                        {
                            throw new ValidationException(L("AlertGenerationBackgroundJob.Val.ConfigurationNotFound", _configurationId));
                        }

                        cfg.IsRunning = false;
                        // Stores which execution ran last and when, alongside clearing the flag.
                        cfg.LastExecutionId = _executionId;
                        cfg.LastExecutionUtc = Clock.Now.Truncate();

                        // Update marks the whole entity as modified, so all its columns are
                        // written, not only the ones changed here.
                        cntx.SosAlertScheduleConfiguration.Update(cfg);
                        await cntx.SaveChangesAsync();   
                    }
                    finally
                    {
                        await uow.CompleteAsync();
                    }
                } // using UoW
            }
            finally
            {
                TaskLogger("MarkAsFinishedAsync - END", LogSeverity.Info);
            }
        }

        /// <summary>
        /// Sets IsRunning on a fresh tracked copy of the configuration and saves it; ExecuteAsync
        /// checks the flag on the earlier untracked snapshot before calling this.
        /// </summary>
        private async Task MarkAsRunningAsync()
        {
            TaskLogger("MarkAsRunningAsync - START", LogSeverity.Info);
            try 
            {
                using (var uow = UnitOfWorkManager.Begin())
                using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                using (var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                {
                    try
                    {
                        var cfg = await cntx.SosAlertScheduleConfiguration
                                            .FirstOrDefaultAsync(x =>
                                                    x.Id == _configurationId
                                                 && x.TenantId == _tenantId);

                        if (cfg == null)
                        {
                            throw new ValidationException(L("AlertGenerationBackgroundJob.Val.ConfigurationNotFound", _configurationId));
                        }

                        cfg.IsRunning = true;
                        cntx.SosAlertScheduleConfiguration.Update(cfg);
                        await cntx.SaveChangesAsync();   
                    }
                    finally
                    {
                        await uow.CompleteAsync();
                    }
                } // using UoW
            }
            finally
            {
                TaskLogger("MarkAsRunningAsync - END", LogSeverity.Info);
            }
        }
        #endregion

        #region Helper methods
        /// <summary>
        /// Checks the arguments in a fixed order and assigns each field as soon as it passes, so a
        /// failure leaves earlier fields set and later ones at their defaults; a missing user, for
        /// example, leaves tenant and execution set but the user null. ConfigurationId must parse
        /// as a long, and a missing or unparsable value gives the same message.
        /// </summary>
        private void ProcessArguments(JobArgs args)
        {
            if (args.TenantId <= 0)
            {
                throw new ArgumentException("Missing args.TenantId!");
            }
            _tenantId = args.TenantId;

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

            // FirstOrDefault takes the first argument with this name; any later duplicates are
            // ignored.
            var arg = args.Args.FirstOrDefault(x => x.Name == RecurringJobIdArgName);
            if (arg == null || string.IsNullOrWhiteSpace(arg.Value))
            {
                throw new ArgumentException("Missing argument: RecurringJobId.");
            }
            _recurringJobId = arg.Value;

            arg = args.Args.FirstOrDefault(x => x.Name == ConfigurationIdArgName);
            if (arg == null)
            {
                throw new ArgumentException("Missing or invalid argument: ConfigurationId.");
            }
            if (!long.TryParse(arg.Value, out long configurationId))
            {
                throw new ArgumentException("Missing or invalid argument: ConfigurationId.");
            }
            _configurationId = configurationId;

            try
            {
                _tenant = GetTenant(_tenantId);
            }
            catch (InvalidOperationException)
            {
                // HangFire JobId is invalid. Cleanup
                var manager = new Hangfire.RecurringJobManager();
                // Removes the recurring job so the scheduler stops triggering it, then rethrows;
                // InvalidOperationException is not an ArgumentException, so ExecuteAsync handles
                // it in its generic catch.
                manager.RemoveIfExists(_recurringJobId);
                throw;
            }

            // The log header is written only after every argument has been validated and the
            // tenant resolved.
            WriteLogHeader(args, _executionId, TaskName, L("AlertGenerationBackgroundJob.FriendlyName"), L("AlertGenerationBackgroundJob.Description"));
        }
        #endregion
    }
}
