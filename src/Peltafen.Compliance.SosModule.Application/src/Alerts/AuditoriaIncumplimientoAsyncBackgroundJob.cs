/*
 * Finds alerts in the tenant's Sos.Alert table that are untreated, have an expiration date and are
 * not yet flagged for noncompliance, then acts on those whose expiration falls inside the window
 * set by each active noncompliance-audit configuration. ExecuteAsync validates the job arguments
 * in ProcessArguments and loads the configurations. It then calls ExecuteProcess once per
 * configuration, which streams candidate rows from EnumerateData and filters them with
 * ShouldTakeAction. Each accepted alert is handled in its own transaction: a follow-up
 * noncompliance alert may be created with origin-rule rows and system logs, users may be notified
 * and a workflow may be started. Workflow validation failures pile up in a per-run list and are
 * reported at the end as a downloadable text file, while the execution status and the requesting
 * user's notification reflect success, warnings, cancellation or the kind of failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Transactions;

using Abp;
using Abp.Application.Features;
using Abp.Application.Services.Dto;
using Abp.Authorization.Users;
using Abp.Collections.Extensions;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.EntityFrameworkCore.Uow;
using Abp.Events.Bus;
using Abp.Localization;
using Abp.Logging;
using Abp.MultiTenancy;
using Abp.Notifications;
using Abp.ObjectMapping;
using Abp.Timing;
using Abp.UI;

using AutoMapper;

using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

using Peltafen.Compliance.Agent;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.Notifications;
using Peltafen.Compliance.Notifications.Dto;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.Storage;
using Peltafen.Compliance.Workflows;

namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// Runs only on the tenant side. Almost all per-run state (tenant, execution id, user,
    /// configuration filter, formats, failure messages) is set at the start of ExecuteAsync and
    /// read by the private methods afterwards, so they must not be called before ProcessArguments
    /// has run.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class AuditoriaIncumplimientoAsyncBackgroundJob : AgentAsyncBackgroundJobBase<JobArgs>, ITransientDependency
    {
        #region Constants...

        /// <summary>
        /// Used as the prefix of log and error messages and stored as InfoServiceName on the origin
        /// rule of every alert this job generates.
        /// </summary>
        public const string TaskName = "Sos.AuditoriaIncumplimientoBackgroundJob";
        /// <summary>
        /// Name of the optional job argument that limits the run to a single configuration;
        /// ProcessArguments reads it.
        /// </summary>
        public const string ConfigurationIdArgName = "ConfigurationId";
        /// <summary>
        /// Name of the optional job argument that asks for a success notification; only a value
        /// that bool.TryParse reads as true enables it.
        /// </summary>
        public const string NotifySuccessArgName = "NotifySuccess";
        #endregion

        #region Attributes ...
        /// <summary>
        /// Stores the warnings report file that GenerateErrorReportFileAndSendNotificationAsync
        /// builds.
        /// </summary>
        private readonly IBinaryObjectManager _binaryObjectManager;
        private readonly IObjectMapper _objectMapper;
        /// <summary>
        /// Starts the workflow for each generated noncompliance alert in ExecuteProcess.
        /// </summary>
        private readonly WorkflowService _workflowService;
        /// <summary>
        /// Both builders turn the statement objects built in this class into commands bound to the
        /// context passed at build time, so each command runs on that context's connection and
        /// transaction.
        /// </summary>
        private readonly SqlServerInsertCmdBuilder _insertCmdBuilder;
        private readonly SqlServerUpdateCmdBuilder _updateCmdBuilder;
        /// <summary>
        /// Zero means every eligible configuration; a positive value limits LoadAlertConfigurations
        /// to that one Id. A missing or unparsable argument also gives zero.
        /// </summary>
        private long _configurationId;
        private bool _notifySuccess;
        /// <summary>
        /// Rebuilt at the start of every execution; used to format alert numbers shown in origin
        /// records and notification texts.
        /// </summary>
        private NumberFormatInfo _nfi;
        /// <summary>
        /// Collects localized messages for alerts whose workflow failed validation. A non-empty
        /// list at the end of ExecuteAsync turns the outcome into the warnings path.
        /// </summary>
        private List<string> _startWorkflowFailedMessages;
        /// <summary>
        /// Same settings as _nfi but built once in the constructor; used only for the workflow
        /// EventId.
        /// </summary>
        private readonly NumberFormatInfo _intnfi;
        #endregion

        #region Ctor...
        public AuditoriaIncumplimientoAsyncBackgroundJob(IBinaryObjectManager binaryObjectManager, IObjectMapper objectMapper, WorkflowService workflowService)
        {
            // Plain L(...) lookups in this class resolve against the "Sos" source; texts from the
            // "Globals" source go through LS("Globals", ...) or LGlobals.
            LocalizationSourceName = "Sos";

            _binaryObjectManager = binaryObjectManager;
            _objectMapper = objectMapper;
            _workflowService = workflowService;

            _insertCmdBuilder = new SqlServerInsertCmdBuilder();
            _updateCmdBuilder = new SqlServerUpdateCmdBuilder();
            // With zero decimal digits and the "N" format, numbers print as whole values with the
            // localized group separator. For example, 12345 prints as "12.345" when the group
            // separator is ".".
            _intnfi = new NumberFormatInfo
                      {
                          NumberDecimalDigits = 0,
                          NumberGroupSeparator = LGlobals("Fmt.NumberGroupSeparator"),
                          NumberDecimalSeparator = LGlobals("Fmt.NumberDecimalSeparator")
                      };
        }
        #endregion

        #region Methods ...

        #region DoGenerateAlertAction..
        /// <summary>
        /// Writes a new noncompliance alert linked to the source alert and returns its identity,
        /// number and expiration. All statements go through cntx, so they share the caller's unit
        /// of work and are rolled back together when it is not completed. It needs a source alert
        /// with Person loaded and a non-null ExpirationDate.
        /// </summary>
        private (long alertId, long alertNo, DateTime? expirationDate) DoGenerateAlertAction(ComplianceDbContext cntx, SosAlertConfigurationDto config, SosAlert alert, SosAlertClobData clobData)
        {
            const string processName = "DoGenerateAlertAction";

            // Truncate() is applied to the timestamp before it is stored as CreatedOnUtc and used
            // for the expiration date.
            var now = Clock.Now.Truncate();
            // The numerator key is per tenant, so alert numbers run in a separate sequence for
            // each tenant.
            var locator = $"Sos.Alert@{_tenantId}";

            TaskLogger($"{processName} - START", LogSeverity.Info);
            try
            {
                // Only a positive DaysToExpiration gives a date; it is counted from midnight of
                // today. For example, 5 days at day 10, 14:30 gives day 15, 00:00. Null or zero
                // leaves the value null, and the ExpirationDate column is then left out of the
                // insert.
                DateTime? expirationDate = (config.DaysToExpiration is > 0 ? now.Date.AddDays((int)config.DaysToExpiration) : null);
                // The numerator's LastValue becomes the new AlertNo and is reused in every log
                // text below. It is only written back by CreateOrUpdateNumerator after all inserts
                // have succeeded.
                var numerator = cntx.GetNextNumerator(_tenantId, locator);

                var insStmt = new InsertStatement(new DatabaseObject("Sos", "Alert"));
                insStmt.Columns.Add(new AutonumericColumn());
                insStmt.Columns.Add(new("AlertNo", DataType.Scale18, numerator.LastValue));
                insStmt.Columns.Add(new("CreatedOnUtc", DataType.DateTime, now));
                // A new alert starts as UnderClassified and carries NoncomplianceAlert = 1, which
                // keeps it out of EnumerateData on later runs.
                insStmt.Columns.Add(new("Qualification", DataType.String, Enum.GetName(SosAlertQualification.UnderClassified)));
                insStmt.Columns.Add(new("NoncomplianceAlert", DataType.Bit, 1));

                // Configuration, tenant, person, creator and company/branch ids are copied from
                // the source alert, so the follow-up alert lands under the same scopes.
                insStmt.Columns.Add(new("AlertConfigurationId", DataType.Scale18, alert.AlertConfigurationId));

                insStmt.Columns.Add(new("TenantId", DataType.Scale18, alert.TenantId));
                insStmt.Columns.Add(new("PersonId", DataType.BigInt, alert.PersonId));
                insStmt.Columns.Add(new("CreatedByUserId", DataType.BigInt, alert.CreatedByUserId));

                insStmt.Columns.Add(new("EmpresaPersonaId", DataType.Scale18, alert.EmpresaPersonaId));
                insStmt.Columns.Add(new("SucursalPersonaId", DataType.Scale18, alert.SucursalPersonaId));

                insStmt.Columns.Add(new("EmpresaOperacionId", DataType.Scale18, alert.EmpresaOperacionId));
                insStmt.Columns.Add(new("SucursalOperacionId", DataType.Scale18, alert.SucursalOperacionId));

                if (expirationDate.HasValue)
                {
                    insStmt.Columns.Add(new("ExpirationDate", DataType.DateTime, expirationDate.Value));
                }

                long alertId;

                using (var cmd = _insertCmdBuilder.BuildCommand(cntx, insStmt))
                {
                    TaskLogger(cmd, $"{processName} - Creating alert {numerator.LastValue}", LogSeverity.Debug);
                    // The generated identity is needed as the foreign key for every child row
                    // inserted below and is returned to the caller.
                    alertId = cntx.Database.ExecuteCommandAndGetId<long>(cmd);
                }
                // The clob row is always inserted; the snapshot column is added only when the
                // source alert has non-blank serialized snapshot text, so a missing clob row or
                // empty snapshot still yields a row with just AlertId and TenantId.
                insStmt = new InsertStatement(new DatabaseObject("Sos", "AlertClobData"));
                insStmt.Columns.Add(new("AlertId", DataType.BigInt, alertId));
                insStmt.Columns.Add(new("TenantId", DataType.Scale18, _tenantId));
                if (clobData?.SerializedSnapshot.IsPresent() == true)
                {
                    insStmt.Columns.Add(new("SerializedSnapshot", DataType.Text, clobData.SerializedSnapshot));
                }

                using (var cmd = _insertCmdBuilder.BuildCommand(cntx, insStmt))
                {
                    TaskLogger(cmd, $"{processName} - Creating alert clob data for alert {numerator.LastValue}", LogSeverity.Debug);
                    cntx.Database.ExecuteCommand(cmd);
                }

                // The origin rule explains where the alert came from: it is named after this job,
                // its dataset label comes from localization, IsMatch is 0 and Count is 1. Its
                // identity keys the column labels and record values that follow.
                insStmt = new InsertStatement(new DatabaseObject("Sos", "AlertOriginRule"));
                insStmt.Columns.Add(new AutonumericColumn());
                insStmt.Columns.Add(new("AlertId", DataType.BigInt, alertId));
                insStmt.Columns.Add(new("TenantId", DataType.Scale18, _tenantId));
                insStmt.Columns.Add(new("InfoServiceName", DataType.String, TaskName));
                // The localized label is cut with Ellipse to 64 characters, and the column labels
                // below to 100, before it is stored.
                insStmt.Columns.Add(new(
                    "DataSetName", DataType.String,
                    L("AuditoriaIncumplimientoBackgroundJob.Origin").Ellipse(64)));
                insStmt.Columns.Add(new("IsMatch", DataType.Bit, 0));
                insStmt.Columns.Add(new("Count", DataType.Scale18, 1));
                long ruleId;

                using (var cmd = _insertCmdBuilder.BuildCommand(cntx, insStmt))
                {
                    TaskLogger(cmd, $"Creating alert rule for alert {numerator.LastValue}...", LogSeverity.Debug);
                    ruleId = cntx.Database.ExecuteCommandAndGetId<long>(cmd);
                }

                // Two column labels are defined with Order 0 and 1; the record values below use
                // the same numbers as ColumnOrder to pair with them.
                insStmt = new InsertStatement(new DatabaseObject("Sos", "AlertOriginRuleColumn"));
                insStmt.Columns.Add(new("RuleId", DataType.BigInt, ruleId));
                insStmt.Columns.Add(new("TenantId", DataType.Scale18, _tenantId));
                insStmt.Columns.Add(new("Order", DataType.Scale18, 0));
                insStmt.Columns.Add(new(
                    "ColumnLabel", DataType.String,
                    L("AuditoriaIncumplimientoBackgroundJob.Origin.Col.AlertNo").Ellipse(100)));

                using (var cmd = _insertCmdBuilder.BuildCommand(cntx, insStmt))
                {
                    TaskLogger(cmd, $"Inserting column label for rule {ruleId}...", LogSeverity.Debug);
                    cntx.Database.ExecuteCommand(cmd);
                }

                insStmt = new InsertStatement(new DatabaseObject("Sos", "AlertOriginRuleColumn"));
                insStmt.Columns.Add(new("RuleId", DataType.BigInt, ruleId));
                insStmt.Columns.Add(new("TenantId", DataType.Scale18, _tenantId));
                insStmt.Columns.Add(new("Order", DataType.Scale18, 1));
                insStmt.Columns.Add(new(
                    "ColumnLabel", DataType.String,
                    L("AuditoriaIncumplimientoBackgroundJob.Origin.Col.ExpirationDate").Ellipse(100)));

                using (var cmd = _insertCmdBuilder.BuildCommand(cntx, insStmt))
                {
                    TaskLogger(cmd, $"Inserting column label for rule {ruleId}...", LogSeverity.Debug);
                    cntx.Database.ExecuteCommand(cmd);
                }


                // A single record (RecordNumber 0) with two values describes the source alert.
                // OriginIdentifier holds the source alert Id as text, and the value is the source
                // alert's number formatted with _nfi.
                insStmt = new InsertStatement(new DatabaseObject("Sos", "AlertOriginRuleRecord"));
                insStmt.Columns.Add(new("RuleId", DataType.BigInt, ruleId));
                insStmt.Columns.Add(new("TenantId", DataType.Scale18, _tenantId));
                insStmt.Columns.Add(new("OriginIdentifier", DataType.String, alert.Id.ToString()));
                insStmt.Columns.Add(new("RecordNumber", DataType.Scale18, 0));
                insStmt.Columns.Add(new("ColumnOrder", DataType.Scale18, 0));
                insStmt.Columns.Add(new("ColumnValue", DataType.String, alert.AlertNo.ToString("N", _nfi)));

                using (var cmd = _insertCmdBuilder.BuildCommand(cntx, insStmt))
                {
                    TaskLogger(cmd, $"Inserting column value for rule {ruleId}...", LogSeverity.Debug);
                    cntx.Database.ExecuteCommand(cmd);
                }

                insStmt = new InsertStatement(new DatabaseObject("Sos", "AlertOriginRuleRecord"));
                insStmt.Columns.Add(new("RuleId", DataType.BigInt, ruleId));
                insStmt.Columns.Add(new("TenantId", DataType.Scale18, _tenantId));
                insStmt.Columns.Add(new("OriginIdentifier", DataType.String, alert.Id.ToString()));
                insStmt.Columns.Add(new("RecordNumber", DataType.Scale18, 0));
                insStmt.Columns.Add(new("ColumnOrder", DataType.Scale18, 1));
                // The null-forgiving access relies on EnumerateData selecting only alerts whose
                // ExpirationDate is not null. The date is printed with the Globals "Fmt.Date"
                // pattern.
                insStmt.Columns.Add(new("ColumnValue", DataType.String, alert.ExpirationDate!.Value.ToString(LS("Globals", "Fmt.Date"))));

                using (var cmd = _insertCmdBuilder.BuildCommand(cntx, insStmt))
                {
                    TaskLogger(cmd, $"Inserting column value for rule {ruleId}...", LogSeverity.Debug);
                    cntx.Database.ExecuteCommand(cmd);
                }

                // This first system log goes on the new alert (alertId); the second one further
                // down goes on the source alert (alert.Id). Both take their CreationTime and
                // creator from the source alert.
                insStmt = new InsertStatement(new DatabaseObject("Sos", "AlertSystemLog"));
                insStmt.Columns.Add(new("TenantId", DataType.Scale18, _tenantId));
                insStmt.Columns.Add(new("AlertId", DataType.BigInt, alertId));
                insStmt.Columns.Add(new("LogKind", DataType.String, "Informative"));
                insStmt.Columns.Add(new("LogData", DataType.Text, L("SosAlert.SystemLog.Incumplimiento.AlertCreated", numerator.LastValue, config.Name, alert.Person.Name)));
                insStmt.Columns.Add(new("CreationTime", DataType.DateTime, alert.CreatedOnUtc));
                insStmt.Columns.Add(new("CreatorUserId", DataType.BigInt, alert.CreatedByUserId));

                using (var cmd = _insertCmdBuilder.BuildCommand(cntx, insStmt))
                {
                    TaskLogger(cmd, $"{processName} - Creating alert {numerator.LastValue} system log", LogSeverity.Debug);
                    cntx.Database.ExecuteCommand(cmd);
                }

                // Update noncompliance properties on alert...
                var updStmt = new UpdateStatement(new DatabaseObject("Sos", "Alert"));
                // Marks the source alert with Noncompliance = 1 and the new alert number. The
                // Noncompliance = 0 filter in EnumerateData then skips it on every later run, so
                // it is processed only once when alert generation is on.
                updStmt.Columns.Add(new("Noncompliance", DataType.Bit, 1));
                updStmt.Columns.Add(new("NoncomplianceAlertNo", DataType.BigInt, numerator.LastValue));

                updStmt.WhereConditions.Add(new(new ValuePredicate(new PredicateColumn("Id", DataType.BigInt), ComparisonOperator.Eq, alert.Id, true, false)));
                using (var cmd = _updateCmdBuilder.BuildCommand(cntx, updStmt))
                {
                    TaskLogger(cmd, $"{processName} - Updating noncomplance alert reference.", LogSeverity.Debug);
                    cntx.Database.ExecuteCommand(cmd);
                }

                insStmt = new InsertStatement(new DatabaseObject("Sos", "AlertSystemLog"));
                insStmt.Columns.Add(new("TenantId", DataType.Scale18, _tenantId));
                insStmt.Columns.Add(new("AlertId", DataType.BigInt, alert.Id));
                insStmt.Columns.Add(new("LogKind", DataType.String, "Informative"));
                insStmt.Columns.Add(new("LogData", DataType.Text, L("SosAlert.SystemLog.Incumplimiento.GeneratedAlert", numerator.LastValue)));
                insStmt.Columns.Add(new("CreationTime", DataType.DateTime, alert.CreatedOnUtc));
                insStmt.Columns.Add(new("CreatorUserId", DataType.BigInt, alert.CreatedByUserId));

                using (var cmd = _insertCmdBuilder.BuildCommand(cntx, insStmt))
                {
                    TaskLogger(cmd, $"{processName} - Creating alert {alert.AlertNo} system log", LogSeverity.Debug);
                    cntx.Database.ExecuteCommand(cmd);
                }

                // Written back last, after every row that uses the number has been inserted in the
                // same unit of work.
                numerator.CreateOrUpdateNumerator(cntx);

                // The returned number is the numerator value just used, not the source alert's
                // number.
                return (alertId, numerator.LastValue, expirationDate);
            }
            finally
            {
                TaskLogger($"{processName} - END", LogSeverity.Info);
            }
        }

        #endregion

        #region DoSendNotificationAction

        /// <summary>
        /// Notifies the approver or editor of the configuration plus its configured extra users
        /// about the source alert, by mail and by in-app notification, then records who was told in
        /// a system log on the source alert. It runs whether or not a new alert was generated.
        /// </summary>
        private void DoSendNotificationAction(ComplianceDbContext cntx, SosAlertConfigurationDto config, SosAlert alert)
        {
            const string processName = "DoSendNotificationAction";

            var users = new List<User>();

            TaskLogger($"{processName} - START", LogSeverity.Info);
            try
            {
                var subject = LS("Globals", "Notification");
                // The message shows the source alert's number, not the number of any alert
                // generated in this pass.
                var body = L("AuditoriaIncumplimientoBackgroundJob.Msg.Notification", alert.AlertNo.ToString("N", _nfi), config.Name, alert.Person.Name);

                // Picks the first set id in the order ApprovedByUserId, LastModifierUserId,
                // CreatorUserId. For example, with no approver and a modifier 17, user 17 is
                // chosen. If none is set the result is 0 and no primary recipient is added.
                var usrId = (config.ApprovedByUserId.HasValue ? config.ApprovedByUserId.Value : (config.LastModifierUserId.HasValue ? config.LastModifierUserId.Value : (config.CreatorUserId.HasValue ? config.CreatorUserId.Value : 0)));

                if (usrId > 0)
                {
                    var user = GetUser(new UserIdentifier(_tenantId, usrId));
                    if (user is not null)
                    {
                        users.Add(user);
                    }
                }
                // Extra recipients are resolved in the job's tenant. Users that cannot be found
                // are skipped, and an id already in the list is not added twice.
                foreach (var id in config.AuditoriaIncumplimiento.NotifyUsers)
                {
                    var user = GetUser(new UserIdentifier(_tenantId, id));
                    if (user is not null)
                    {
                        if (!users.Any(x => x.Id == user.Id))
                        {
                            users.Add(user);
                        }
                    }
                }
                // Send user mail...
                foreach (var user in users.Where(x => x.EmailAddress.IsPresent()))
                {
                    try
                    {
                        // Only users with a non-blank email address get mail. Each send is awaited
                        // synchronously, and a failure is logged and swallowed so the remaining
                        // users still get their mail.
                        EMailSender.SendAsync(user.EmailAddress, subject, body, isBodyHtml: true).Wait();
                    }
                    catch (Exception ex)
                    {
                        TaskLogger($"{processName} - Error al enviar notificación por mail", ex, LogSeverity.Error);
                    }
                }
                // Application user notification...
                if (users.Count > 0)
                {
                    // The in-app notification goes to every resolved user, including those without
                    // an email address, in one dispatch. It is skipped only when nobody was
                    // resolved.
                    DispatchNotificationAsync(_tenant,
                                              new WorkerNotificationData
                                              {
                                                  NotificationName = "Notification.BackgroundJob",
                                                  Message = body,
                                                  TenantId = _tenantId,
                                                  UserIds = users.Select(x => x.Id).ToArray(),
                                                  Severity = NotificationSeverity.Warn
                                              }).Wait();
                }

                // The log text depends on the count: more than one user gives a comma-separated
                // list of "Name Surname", exactly one gives that single name, and zero gives the
                // "none" message.
                string notifiedMessage;
                if (users.Count > 1)
                {
                    notifiedMessage = L("SosAlert.SystemLog.Incumplimiento.NotifiedMany", string.Join(", ", users.Select(x => $"{x.Name} {x.Surname}")));
                }
                else if (users.Count == 1)
                {
                    notifiedMessage = L("SosAlert.SystemLog.Incumplimiento.NotifiedOne", $"{users[0].Name} {users[0].Surname}");
                }
                else
                {
                    notifiedMessage = L("SosAlert.SystemLog.Incumplimiento.NotifiedNone");
                }

                // Create system log record for notification...
                var insStmt = new InsertStatement(new DatabaseObject("Sos", "AlertSystemLog"));
                insStmt.Columns.Add(new("TenantId", DataType.Scale18, _tenantId));
                insStmt.Columns.Add(new("AlertId", DataType.BigInt, alert.Id));
                insStmt.Columns.Add(new("LogKind", DataType.String, "Informative"));
                insStmt.Columns.Add(new("LogData", DataType.Text, notifiedMessage));
                insStmt.Columns.Add(new("CreationTime", DataType.DateTime, alert.CreatedOnUtc));
                insStmt.Columns.Add(new("CreatorUserId", DataType.BigInt, alert.CreatedByUserId));

                // The log insert runs on cntx, so it is rolled back with the rest of the alert's
                // unit of work; mails and notifications already sent are not undone.
                using var cmd = _insertCmdBuilder.BuildCommand(cntx, insStmt);
                TaskLogger(cmd, $"{processName} - Creating alert {alert.AlertNo} system log", LogSeverity.Debug);
                cntx.Database.ExecuteCommand(cmd);
            }
            finally
            {
                TaskLogger($"{processName} - END", LogSeverity.Info);
            }
        }

        #endregion

        #region EnumerateData...
        /// <summary>
        /// Lazily yields untreated, unflagged alerts of one configuration that have an expiration
        /// date. Because this is an iterator, the connection opens on the first MoveNext and stays
        /// open while the caller handles each row, and it is disposed when the enumeration ends or
        /// is abandoned.
        /// </summary>
        private IEnumerable<AlertData> EnumerateData(long alertConfigurationId)
        {
            // This connection is separate from the unit-of-work contexts that ExecuteProcess opens
            // while the reader is still being consumed.
            using var connection = GetDbConnection(_tenant);
            using var command = connection.CreateCommand();

            command.CommandType = CommandType.Text;
            // Noncompliance = 0 excludes source alerts already handled, NoncomplianceAlert = 0
            // excludes alerts this job created, and the ExpirationDate filter is what lets
            // GetDateTime(1) below never see a database null.
            command.CommandText = @"select [Id]
                                                 , [ExpirationDate]
                                              from [Sos].[Alert]
                                             where [TenantId] = @p_tid
                                               and [AlertConfigurationId] = @p_acid
                                               and [Noncompliance] = 0
                                               and [NoncomplianceAlert] = 0
                                               and [ExpirationDate] is not null
                                               and [TreatedOnUtc] is null";
            command.Parameters.Add(new SqlParameter("@p_tid", SqlDbType.Int) { Value = _tenantId });
            command.Parameters.Add(new SqlParameter("@p_acid", SqlDbType.BigInt) { Value = alertConfigurationId });

            connection.Open();

            command.Connection = connection;
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // The columns are read by position, so the select order (Id, then
                    // ExpirationDate) must stay as it is.
                    yield return new AlertData
                    {
                        AlertId = reader.GetInt64(0),
                        ExpirationDate = reader.GetDateTime(1)
                    };
                }
            }
            command.Connection = null;
        }
        #endregion

        #region ExecuteAsync ...

        /// <summary>
        /// A null args throws before the try block, so nothing is logged, no status is recorded and
        /// no notification is sent in that case. Any other failure is caught, recorded on the
        /// execution status and reported to the requesting user.
        /// </summary>
        public override async Task ExecuteAsync(JobArgs args)
        {
            if (args is null)
            {
                throw new ArgumentNullException(nameof(args));
            }
            var sw = Stopwatch.StartNew();

            try
            {
                try
                {
                    // Reset on every execution so messages from an earlier run on the same
                    // instance are not reported again.
                    _startWorkflowFailedMessages = new List<string>(128);

                    _nfi = new NumberFormatInfo
                           {
                               NumberDecimalDigits = 0,
                               NumberGroupSeparator = LGlobals("Fmt.NumberGroupSeparator"),
                               NumberDecimalSeparator = LGlobals("Fmt.NumberDecimalSeparator")
                           };

                    // Must run before anything that uses _tenantId, _tenant, _executionId or
                    // _userIdentifier, including the status calls below. Its ArgumentException
                    // lands in the ArgumentException handler.
                    ProcessArguments(args);

                    await StatusService.SetExecutionExecutingAsync(_tenantId, _executionId);

                    // The configurations are fully loaded before processing starts, and each one
                    // is processed in turn. An exception that escapes ExecuteProcess stops the
                    // remaining configurations, although per-alert transactions already completed
                    // stay committed.
                    var configurations = LoadAlertConfigurations();
                    foreach (var configuration in configurations)
                    {
                        ExecuteProcess(configuration);
                    }

                    // The status is set to Ok even when workflow starts failed; those failures
                    // only switch the user notification to the warnings path below.
                    await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Ok);

                    if (_startWorkflowFailedMessages is not null && _startWorkflowFailedMessages.Count > 0)
                    {
                        // The report is attached to its own notification, and a separate warnings
                        // notification follows it.
                        await GenerateErrorReportFileAndSendNotificationAsync("AuditoriaIncumplimientoBackgroundJob.Msg.Warnings.StartWorkflowFailed", _startWorkflowFailedMessages);

                        await DispatchNotificationAsync(_tenant,
                                                        new WorkerNotificationData
                                                        {
                                                            NotificationName = "Notification.BackgroundJob",
                                                            Message = L("AuditoriaIncumplimientoBackgroundJob .Msg.Warnings"),
                                                            TenantId = _tenantId,
                                                            UserIds = new[] { _userIdentifier!.UserId },
                                                            Severity = NotificationSeverity.Warn
                                                        });
                    }
                    else
                    {
                        // Without warnings, the user is notified only when the NotifySuccess
                        // argument was true.
                        if (_notifySuccess)
                        {
                            await DispatchNotificationAsync(_tenant,
                                                            new WorkerNotificationData
                                                            {
                                                                NotificationName = "Notification.BackgroundJob",
                                                                Message = L("AuditoriaIncumplimientoBackgroundJob.Msg.Success"),
                                                                TenantId = _tenantId,
                                                                UserIds = new[] { _userIdentifier!.UserId },
                                                                Severity = NotificationSeverity.Info
                                                            });
                        }
                    }
                }
                catch (ValidationException vex)
                {
                    TaskLogger(@$"{TaskName} failed with ValidationException", vex, LogSeverity.Error);

                    await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, vex.Message);
                    await DispatchNotificationAsync(_tenant,
                                                    new WorkerNotificationData
                                                    {
                                                        NotificationName = "Notification.BackgroundJob",
                                                        Message = vex.Message,
                                                        TenantId = _tenantId,
                                                        UserIds = new[] { _userIdentifier!.UserId },
                                                        Severity = NotificationSeverity.Warn
                                                    });
                }
                catch (PeltafenComplianceException wsex)
                {
                    TaskLogger(@$"{TaskName} failed with PeltafenComplianceException", wsex, LogSeverity.Error);

                    await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, wsex.Message);
                    await DispatchNotificationAsync(_tenant,
                                                    new WorkerNotificationData
                                                    {
                                                        NotificationName = "Notification.BackgroundJob",
                                                        Message = wsex.Message,
                                                        TenantId = _tenantId,
                                                        UserIds = new[] { _userIdentifier!.UserId },
                                                        Severity = NotificationSeverity.Error
                                                    });
                }
                catch (OperationCanceledException oce)
                {
                    // Cancellation records TaskState.Cancelled instead of Failed and sends a
                    // warning rather than an error.
                    TaskLogger(@$"{TaskName} cancelled as user requested", LogSeverity.Warn);

                    await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Cancelled);
                    await DispatchNotificationAsync(_tenant,
                                                    new WorkerNotificationData
                                                    {
                                                        NotificationName = "Notification.BackgroundJob",
                                                        Message = $"{L("AlertGenerationBackgroundJob.FriendlyName")}: {LS("Globals", "Msg.BackgroundJobCancelled")}",
                                                        TenantId = _tenantId,
                                                        UserIds = new[] { _userIdentifier!.UserId },
                                                        Severity = NotificationSeverity.Warn
                                                    });
                }
                catch (ArgumentException argex)
                {
                    TaskLogger(@$"{TaskName} failed with ArgumentException", argex, LogSeverity.Error);

                    // The status update is guarded here because an ArgumentException can come from
                    // ProcessArguments before the tenant and execution id are set, so this call
                    // may fail itself.
                    try
                    {
                        await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, argex.Message);
                    }
                    catch (Exception ex)
                    {
                        TaskLogger(@$"{TaskName} failed to register state", ex, LogSeverity.Error);
                    }

                    await DispatchNotificationAsync(_tenant,
                                                    new WorkerNotificationData
                                                    {
                                                        NotificationName = "Notification.BackgroundJob",
                                                        Message = LS("Globals", "Msg.BackgroundJobFailedWithArgumentException"),
                                                        TenantId = _tenantId,
                                                        UserIds = new[] { _userIdentifier!.UserId },
                                                        Severity = NotificationSeverity.Error
                                                    });
                }
                catch (Exception ex)
                {
                    TaskLogger(@$"{TaskName} failed", ex, LogSeverity.Error);

                    try
                    {
                        await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, ex.Message);
                    }
                    catch (Exception iex)
                    {
                        TaskLogger(@$"{TaskName} failed to register state", iex, LogSeverity.Error);
                    }
                    // Unexpected failures get a generic localized message with Fatal severity
                    // instead of the exception text, which goes only to the task log.
                    await DispatchNotificationAsync(_tenant,
                                                    new WorkerNotificationData
                                                    {
                                                        NotificationName = "Notification.BackgroundJob",
                                                        Message = L("AlertGenerationBackgroundJob.Msg.Failed"),
                                                        TenantId = _tenantId,
                                                        UserIds = new[] { _userIdentifier!.UserId },
                                                        Severity = NotificationSeverity.Fatal
                                                    });
                }

            }
            finally
            {
                sw.Stop();
                // The fields are printed without zero padding, so 3 minutes 7.045 seconds logs as
                // "0.0:3:7.45".
                TaskLogger($"Process completed: {sw.Elapsed.Days}.{sw.Elapsed.Hours}:{sw.Elapsed.Minutes}:{sw.Elapsed.Seconds}.{sw.Elapsed.Milliseconds}", LogSeverity.Info);
            }
        }

        #endregion

        #region ExecuteProcess...
        /// <summary>
        /// Handles one configuration. For every candidate alert accepted by ShouldTakeAction it
        /// opens a fresh transaction, runs the generate, notify and workflow steps that the
        /// configuration enables, and completes the transaction.
        /// </summary>
        private void ExecuteProcess(SosAlertConfigurationDto configuration)
        {
            TaskLogger("ExecuteProcess - START", LogSeverity.Info);
            try
            {
                TaskLogger($"ExecuteProcess - Processing config : {configuration.Name} ({configuration.Id})", LogSeverity.Info);
                TaskLogger($"ExecuteProcess - Incumplimiento    : {configuration.SerializedAuditoriaIncumplimiento}.", LogSeverity.Info);

                // Obtengo los datos...

                foreach (var data in EnumerateData(configuration.Id))
                {
                    // The reader from EnumerateData stays open across the loop body, so each
                    // iteration's database work runs while that reader's connection is still held.
                    TaskLogger($"ExecuteProcess - Processing  alert: {data.AlertId}.", LogSeverity.Debug);

                    // Candidates outside the configured day window are skipped without any
                    // database work.
                    if (ShouldTakeAction(configuration, data))
                    {
                        var alertId = 0L;
                        var alertNo = 0L;
                        DateTime? expirationDate = null;

                        // RequiresNew gives every alert its own transaction. A failure after this
                        // point rolls back only the current alert's rows (and its numerator
                        // update) before the exception propagates; earlier alerts remain
                        // committed.
                        using (var uow = UnitOfWorkManager.Begin(TransactionScopeOption.RequiresNew))
                        using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                        {
                            // The session is switched to the job's tenant and requesting user for
                            // the life of this context, so audit and filter logic that reads
                            // AbpSession sees them.
                            using (var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                            using (cntx.AbpSession.Use(_tenantId, _userIdentifier!.UserId))
                            {
                                // Person is included because both the system log text and the
                                // notification body use the person's name.
                                var alert = cntx.SosAlert
                                                .AsNoTracking()
                                                .Include(p => p.Person)
                                                .FirstOrDefault(x => x.Id == data.AlertId);
                                // May be null when the source alert has no clob row;
                                // DoGenerateAlertAction handles that by inserting a row without a
                                // snapshot.
                                var clobData = cntx.SosAlertClobData
                                                   .AsNoTracking()
                                                   .FirstOrDefault(x => x.AlertId == alert.Id);

                                // When generation is off, alertId stays 0, so the workflow block
                                // below is skipped and the source alert is not marked, which means
                                // it is selected again on a later run.
                                if (configuration.AuditoriaIncumplimiento.GenerateAlert)
                                {
                                    (alertId, alertNo, expirationDate) = DoGenerateAlertAction(cntx, configuration, alert, clobData);
                                }
                                // Send notification...
                                if (configuration.AuditoriaIncumplimiento.SendNotification)
                                {
                                    // Runs after generation, in the same transaction, and uses the
                                    // source alert for its texts and log.
                                    DoSendNotificationAction(cntx, configuration, alert);
                                }

                                // A workflow is started only for an alert generated in this pass,
                                // because only DoGenerateAlertAction sets alertId above zero.
                                if (alertId > 0)
                                {
                                    // Workflow...
                                    try
                                    {
                                        // EventId is the new alert number formatted with _intnfi,
                                        // and the treatment and view endpoints point at the new
                                        // alert's Id. The returned workflow instance id is stored
                                        // back on that alert.
                                        var wfid = _workflowService.StartWorkflow(new StartWorkflow
                                                                                  {
                                                                                      WorkflowId = configuration.WorkflowId,
                                                                                      EventId = alertNo.ToString("N", _intnfi),
                                                                                      EventName = configuration.Name,
                                                                                      EventType = $"Sos.Alert:{configuration.Id}",
                                                                                      EventSource = "SosModule",
                                                                                      EventExpirationDate = expirationDate,
                                                                                      PersonId = alert.PersonId,
                                                                                      TreatmentEndpoint = $"app/sos/alerts/treatment/{alertId}",
                                                                                      ViewEndpoint = $"app/sos/alerts/details/{alertId}"
                                                                                  });

                                        //update alert record with workflow id...
                                        var altUpdStmt = new UpdateStatement(new DatabaseObject("Sos", "Alert"));
                                        altUpdStmt.Columns.Add(new("WorkflowInstanceId", DataType.String, wfid));

                                        altUpdStmt.WhereConditions.Add(new(new ValuePredicate(new PredicateColumn("Id", DataType.BigInt), ComparisonOperator.Eq, alertId, true, false)));
                                        using (var cmd = _updateCmdBuilder.BuildCommand(cntx, altUpdStmt))
                                        {
                                            TaskLogger(cmd, $"ExecuteProcess - Updating alert workflow reference.", LogSeverity.Debug);
                                            cntx.Database.ExecuteCommand(cmd);
                                        }

                                        // Alert system log entry...
                                        var asLogStmt = new InsertStatement(new DatabaseObject("Sos", "AlertSystemLog"));
                                        asLogStmt.Columns.Add(new("TenantId", DataType.Scale18, _tenantId));
                                        asLogStmt.Columns.Add(new("AlertId", DataType.BigInt, alertId));
                                        asLogStmt.Columns.Add(new("LogKind", DataType.String, "Informative"));
                                        asLogStmt.Columns.Add(new("LogData", DataType.Text, L("SosAlert.SystemLog.AlertWorkflowStarted")));
                                        asLogStmt.Columns.Add(new("CreationTime", DataType.DateTime, alert.CreatedOnUtc));
                                        asLogStmt.Columns.Add(new("CreatorUserId", DataType.BigInt, alert.CreatedByUserId));

                                        using (var cmd = _insertCmdBuilder.BuildCommand(cntx, asLogStmt))
                                        {
                                            TaskLogger(cmd, $"ExecuteProcess - Creating alert system log", LogSeverity.Debug);
                                            cntx.Database.ExecuteCommand(cmd);
                                        }
                                    }
                                    catch (ValidationException vex)
                                    {
                                        // Only a validation failure from the workflow start is
                                        // absorbed: the message is kept for the end-of-run report
                                        // and a "not started" log is written on the new alert. The
                                        // unit of work still completes, so the generated alert is
                                        // kept. Other exceptions escape and roll back this alert's
                                        // transaction.
                                        _startWorkflowFailedMessages.Add(L("AuditoriaIncumplimientoBackgroundJob.Msg.StartWorkflowFailed", alert.AlertNo, configuration.Name, vex.Message));
                                        // Alert system log entry...
                                        var asLogStmt = new InsertStatement(new DatabaseObject("Sos", "AlertSystemLog"));
                                        asLogStmt.Columns.Add(new("TenantId", DataType.Scale18, _tenantId));
                                        asLogStmt.Columns.Add(new("AlertId", DataType.BigInt, alertId));
                                        asLogStmt.Columns.Add(new("LogKind", DataType.String, "Informative"));
                                        asLogStmt.Columns.Add(new("LogData", DataType.Text, L("SosAlert.SystemLog.AlertWorkflowNotStarted")));
                                        asLogStmt.Columns.Add(new("CreationTime", DataType.DateTime, alert.CreatedOnUtc));
                                        asLogStmt.Columns.Add(new("CreatorUserId", DataType.BigInt, alert.CreatedByUserId));

                                        using (var cmd = _insertCmdBuilder.BuildCommand(cntx, asLogStmt))
                                        {
                                            TaskLogger(cmd, $"ExecuteProcess - Creating alert system log", LogSeverity.Debug);
                                            cntx.Database.ExecuteCommand(cmd);
                                        }
                                    }
                                }

                                // Without this call the RequiresNew transaction is rolled back on
                                // dispose, discarding the generated alert, the source alert update
                                // and the logs.
                                uow.Complete();
                            }
                        }
                    }
                }
            }
            finally
            {
                TaskLogger("ExecuteProcess - END", LogSeverity.Info);
            }
        }

        #endregion

        #region GenerateErrorReportFileAndSendNotificationAsync...

        /// <summary>
        /// Writes the collected messages into a numbered text report, saves it as a tenant binary
        /// object with an expiry date and notifies the requesting user with a download link. The
        /// message argument is a localization key used as the report title.
        /// </summary>
        private async Task GenerateErrorReportFileAndSendNotificationAsync(string message, List<string> messages)
        {
            TaskLogger($"GenerateErrorReportFileAndSendNotificationAsync - START", LogSeverity.Info);
            try
            {
                const string fileNameFmt = "SOS Alert Generation Error Report.txt";

                var count = 0;
                var reportTitle = L(message);
                // The "=" rule matches the title length; for a 20-character title both lines are
                // 20 "=" characters.
                var separator = new string('=', reportTitle.Length);

                using var ms = new MemoryStream();
                using (var writer = new StreamWriter(ms))
                {
                    // The unit of work exists so that saving the binary object is committed before
                    // the download link is sent.
                    using var uow = UnitOfWorkManager.Begin();
                    using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                    {

                        writer.WriteLine(separator);
                        writer.WriteLine(reportTitle);
                        writer.WriteLine(separator);
                        writer.WriteLine();

                        writer.WriteLine(LGlobals("Lbl.Errors"));
                        foreach (var imsg  in messages)
                        {
                            // The numbering starts at 1, and line breaks inside a message become
                            // spaces so each message stays on one line. For example, two messages
                            // print as "  1 …" and "  2 …".
                            writer.WriteLine($"  {++count} {imsg.Replace(Environment.NewLine, " ")}");
                        }

                        // Flushing pushes the writer's buffered text into the memory stream before
                        // ToArray copies its bytes.
                        await writer.FlushAsync();

                        ms.Position = 0;

                        // The tag ties the stored file to this execution id.
                        var tagName = $"TASKSTATUS={_executionId}|SOS alert generation error report";
                        // The expiry is today's midnight plus
                        // AppConsts.NotificationAttachmentExpiration.
                        var binobj = new BinaryObject(_tenantId, ms.ToArray(), tagName, Clock.Now.Date.Add(AppConsts.NotificationAttachmentExpiration));
                        await _binaryObjectManager.SaveAsync(binobj);
                        await uow.CompleteAsync();

                        // The id and file name are URL-escaped because they are placed in a query
                        // string.
                        var id = Uri.EscapeDataString(binobj.Id.ToString());
                        var name = Uri.EscapeDataString(fileNameFmt);
                        var downloadUrl = $"/File/DownloadBinaryFile?id={id}&contentType=application/octect-stream&fileName={name}";

                        await DispatchNotificationAsync(_tenant,
                                                        new WorkerNotificationData
                                                        {
                                                            NotificationName = "Notification.BackgroundJob",
                                                            Message = reportTitle,
                                                            TenantId = _tenantId,
                                                            UserIds = new[] { _userIdentifier!.UserId },
                                                            Severity = NotificationSeverity.Warn,
                                                            DownloadUrl = downloadUrl
                                                        });
                    }
                }
            }
            finally
            {
                TaskLogger($"GenerateErrorReportFileAndSendNotificationAsync - END", LogSeverity.Info);
            }
        }
        #endregion

        #region LGlobals...

        /// <summary>
        /// Reads a string from the "Globals" source, unlike L, which uses "Sos".
        /// </summary>
        private string LGlobals(string name) => LocalizationManager.GetString("Globals", name);

        #endregion

        #region LoadAlertConfigurations...
        /// <summary>
        /// Returns the tenant's enabled, approved and not deleted configurations whose mapped
        /// noncompliance-audit settings are active. When _configurationId is positive, only that
        /// configuration is returned. The list is fully materialized so the unit of work can end
        /// before processing starts.
        /// </summary>
        private List<SosAlertConfigurationDto> LoadAlertConfigurations()
        {
            TaskLogger("LoadAlertConfigurations - START", LogSeverity.Info);
            try
            {
                using var uow = UnitOfWorkManager.Begin();
                using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                using (var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                {
                    var records = cntx.SosAlertConfiguration
                                      .AsNoTracking()
                                      .Where(x => x.TenantId == _tenantId && !x.IsDeleted && x.IsEnabled && x.ApprovedOnUtc != null)
                                      .WhereIf(_configurationId > 0, x => x.Id == _configurationId)
                                      .ToList();

                    var result = new List<SosAlertConfigurationDto>(records.Count);
                    foreach (var item in records)
                    {
                        var config = _objectMapper.Map<SosAlertConfigurationDto>(item);
                        // The activity check runs on the mapped DTO, after the query, so inactive
                        // configurations are still read from the database but are dropped here.
                        if (config.AuditoriaIncumplimiento.IsActive)
                        {
                            result.Add(config);
                        }
                    }
                    uow.Complete();

                    return result;
                }
            }
            finally
            {
                TaskLogger("LoadAlertConfigurations - END", LogSeverity.Info);
            }
        }
        #endregion

        #region ProcessArguments...

        /// <summary>
        /// Copies and validates the job arguments into the per-run fields. A non-positive tenant, a
        /// blank execution id or a default user throws ArgumentException. The optional named
        /// arguments fall back to zero (all configurations) and false (no success notification).
        /// </summary>
        private void ProcessArguments(JobArgs args)
        {
            if (args.TenantId <= 0)
            {
                throw new ArgumentException("Missing args.TenantId!");
            }
            _tenantId = args.TenantId;
            // The tenant entity is needed by every DispatchNotificationAsync call in this class.
            _tenant = GetTenant(_tenantId);

            if (string.IsNullOrWhiteSpace(args.ExecutionId))
            {
                throw new ArgumentException("Missing args.ExecutionId!");
            }
            _executionId = args.ExecutionId;

            if (args.User == default(UserIdentifier))
            {
                throw new ArgumentException("Missing args.User!");
            }
            _userIdentifier = args.User!;

            var sarg = args.Args.FirstOrDefault(x => x.Name == ConfigurationIdArgName);
            // A missing argument or non-numeric text gives 0, which means every configuration.
            _configurationId = (long.TryParse(sarg?.Value, out var cnfid) ? cnfid : 0);

            sarg = args.Args.FirstOrDefault(x => x.Name == NotifySuccessArgName);
            _notifySuccess = (bool.TryParse(sarg?.Value, out var successful) && successful);

            // The log header is written only after all required arguments are validated.
            WriteLogHeader(args, _executionId, TaskName, L("AuditoriaIncumplimientoBackgroundJob.FriendlyName"), L("AuditoriaIncumplimientoBackgroundJob.Description"));
        }

        #endregion

        #region (static) ShouldTakeAction...

        /// <summary>
        /// Decides whether a candidate alert's expiration falls inside the window of the
        /// configuration's noncompliance audit. Both branches count ActionDays back from today's
        /// midnight using Clock.Now.
        /// </summary>
        private static bool ShouldTakeAction(SosAlertConfigurationDto alert, AlertData alertData)
        {
            if (alert.AuditoriaIncumplimiento.ActionTime == SosActionTime.Before)
            {
                // With today as day 10 and ActionDays 2, the cutoff is day 8 at 00:00.
                var from = Clock.Now.Date.AddDays(alert.AuditoriaIncumplimiento.ActionDays * -1);

                // For the same numbers, an alert expiring on day 8 or at any later date qualifies.
                return (alertData.ExpirationDate >= from);
            }
            else
            {
                // After: the cutoff is the last second of the day ActionDays back. With today as
                // day 10 and ActionDays 2, that is 23:59:59 of day 8.
                var from = Clock.Now.Date.AddDays(alert.AuditoriaIncumplimiento.ActionDays * -1);
                from = from.AddDays(1).AddSeconds(-1);

                // For the same numbers, an alert expiring on day 8 or earlier qualifies.
                return (alertData.ExpirationDate <= from);
            }
        }

        #endregion
        #endregion

        /// <summary>
        /// Lightweight row holder for the two columns EnumerateData reads, so alerts can be
        /// screened before any unit of work is opened.
        /// </summary>
        private class AlertData
        {
            public long AlertId { get; set; }

            public DateTime ExpirationDate { get; set; }
        }
    }
}
