/*
 * Generates compliance alerts for one person against one alert configuration. It first checks
 * whether the person was already alerted in the configured window. It then runs every rule of the
 * configuration's rule set through the matching segmented info service, and when the match rule
 * holds it builds an alert, snapshots the person's accumulators, picks an organization unit and
 * account official, and decides on case grouping. All writes happen in PerformDatabaseOperations,
 * inside one transaction under a per-tenant lock, with up to three attempts. Info services are
 * resolved lazily and released in Dispose.
 */
using Abp;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.Localization;
using Abp.Timing;
using Castle.Core.Logging;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;
using Peltafen.Compliance.Workflows;
using Peltafen.Compliance.SosModule.Cases;

namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// Keeps per-instance state: the run identity, the cached info services and the notifications
    /// object. The only state shared between instances is the static s_lockDictionary.
    /// </summary>
    public class AlertGenerationService : IDisposable, ITransientDependency
    {
        private readonly int _tenantId;
        private readonly long _userId;
        /// <summary>
        /// Used only as the padded tag in log lines.
        /// </summary>
        private readonly string _executionId;
        private readonly WorkflowService _workflowService;
        private readonly ILogger _logger;
        private readonly ILocalizationManager _localizationManager;
        /// <summary>
        /// Starts empty and is filled on the first ExecuteRuleSetForPerson call. Dispose releases
        /// it in reverse order.
        /// </summary>
        private Data.InfoServices.ISegmentedInfoService[] _segmentedInfoService;
        /// <summary>
        /// Integer format used for the workflow EventId: zero decimals, with separators taken from
        /// the "Globals" localization source.
        /// </summary>
        private NumberFormatInfo _intnfi;
        /// <summary>
        /// Created on the first read of Notifications and may be replaced through the setter.
        /// </summary>
        private AlertGenerationServiceNotifications _notifications;

        /// <summary>
        /// Validates and stores the run identity and dependencies, throwing ArgumentNullException
        /// for a null logger, workflow service or localization manager. The separators in the
        /// event-id format are read once here, so later localization changes do not affect this
        /// instance.
        /// </summary>
        public AlertGenerationService(int? tenantId, long? userId, string executionId, WorkflowService workflowService, ILogger logger, ILocalizationManager localizationManager)
        {
            // Both ids are read through .Value right after these calls, so a null id that got past
            // them would throw InvalidOperationException on the next lines.
            ThrowHelper.EnsureTenantId(tenantId);
            ThrowHelper.EnsureUserId(userId);

            _tenantId = tenantId.Value;
            _userId = userId.Value;
            _executionId = executionId;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _workflowService = workflowService ?? throw new ArgumentNullException(nameof(workflowService));
            _localizationManager = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));

            // An empty array rather than null lets ExecuteRuleSetForPerson and Dispose treat "not
            // resolved yet" as length zero.
            _segmentedInfoService = Array.Empty<Data.InfoServices.ISegmentedInfoService>();
            _intnfi = new NumberFormatInfo
            {
                NumberDecimalDigits = 0,
                NumberGroupSeparator = _localizationManager.GetString("Globals", "Fmt.NumberGroupSeparator"),
                NumberDecimalSeparator = _localizationManager.GetString("Globals", "Fmt.NumberDecimalSeparator"),
            };
        }

        /// <summary>
        /// Creates a default notifications object on demand. Setting null only makes the next read
        /// create a fresh one, so readers never get null.
        /// </summary>
        public AlertGenerationServiceNotifications Notifications
        {
            get
            {
                if (_notifications == null)
                {
                    _notifications = new AlertGenerationServiceNotifications();
                }

                return _notifications;
            }
            set
            {
                _notifications = value;
            }
        }

        /// <summary>
        /// Decides case grouping for a new alert without writing anything. It returns (null, null)
        /// when grouping is off or the person has no untreated alert for this configuration.
        /// Otherwise it returns the oldest untreated alert together with either its existing case,
        /// whose log has this alert's entry appended, or a new case object whose log records both
        /// alerts. PerformDatabaseOperations persists the result and treats Id &lt;= 0 as a case
        /// still to insert. Reads use AsNoTracking, so edits to the returned objects reach the
        /// database only through its SQL.
        /// </summary>
        private (SosCase, SosAlert) CreateCaseIfNecessary(ComplianceDbContext cntx, SosAlertConfigurationDto config, SosAlert alert)
        {
            if (!config.GroupPersonInCases)
            {
                return (null, null);
            }

            LogInfo($"{nameof(CreateCaseIfNecessary)} - START");

            try
            {
                // The alert being generated is not inserted yet, so only earlier alerts can match.
                // TreatedOnUtc == null means untreated, and ordering by Id picks the oldest of
                // them.
                var activeAlert = cntx.SosAlert
                                      .AsNoTracking()
                                      .Where(x => x.PersonId == alert.PersonId &&
                                                  x.AlertConfigurationId == config.Id &&
                                                  x.TreatedOnUtc == null)
                                      .OrderBy(x => x.Id)
                                      .FirstOrDefault();

                if (activeAlert != null)
                {
                    // The active alert already belongs to a case, so this alert joins that case.
                    // The case is looked up by number within this tenant.
                    if (activeAlert.CaseNumber != null)
                    {
                        LogDebug($"{nameof(CreateCaseIfNecessary)} - Active alert found: {activeAlert.Id} - Adding alert to case: {activeAlert.CaseNumber}.");

                        var sosCase = cntx.SosCase
                                          .AsNoTracking()
                                          .FirstOrDefault(x => x.CaseNo == activeAlert.CaseNumber &&
                                                               x.TenantId == _tenantId);

                        // A case number that does not exist in this tenant aborts generation for
                        // this person before any write happens.
                        if (sosCase == null)
                        {
                            throw new PeltafenComplianceException($"Active case {activeAlert.CaseNumber} for alert {activeAlert.AlertNo} not found.");
                        }

                        // Capacity is twice the current log length when a log is present, else
                        // 1024. The existing text is copied in and the new entry is appended, and
                        // the whole text later replaces the case's SystemLog column.
                        var sb = new StringBuilder(sosCase.SystemLog, sosCase.SystemLog.IsPresent() ? sosCase.SystemLog.Length * 2 : 1024);

                        // The entry is stamped with this alert's creation time and alert number.
                        // At this point the alert number has not been drawn from the numerator
                        // yet.
                        sb.AppendFormat(L("SosCase.SystemLog.CaseAlertAdded"), alert.CreatedOnUtc, alert.AlertNo);
                        sb.AppendLine();

                        sosCase.SystemLog = sb.ToString();

                        return (sosCase, activeAlert);
                    }

                    // The active alert has no case yet, so a new case is built. Its log first
                    // records the case creation, naming the active alert, and then this alert's
                    // addition; both lines use this alert's creation time.
                    var sb1 = new StringBuilder(1024);
                    sb1.AppendFormat(L("SosCase.SystemLog.CaseCreation"), alert.CreatedOnUtc, activeAlert.AlertNo);
                    sb1.AppendLine();
                    sb1.AppendFormat(L("SosCase.SystemLog.CaseAlertAdded"), alert.CreatedOnUtc, alert.AlertNo);
                    sb1.AppendLine();

                    // Id is not set here. PerformDatabaseOperations inserts a case with Id <= 0
                    // and replaces CaseNo with the next value of the tenant's case numerator.
                    return (new SosCase
                    {
                        CaseNo = int.MinValue,
                        TenantId = _tenantId,
                        CreatedOnUtc = alert.CreatedOnUtc,
                        CreatedByUserId = _userId,
                        OriginalAlertId = activeAlert.Id,
                        SystemLog = sb1.ToString(),
                    }, activeAlert);
                }

                LogDebug($"{nameof(CreateCaseIfNecessary)} - No active alert found.");
                return (null, null);
            }
            finally
            {
                LogInfo($"{nameof(CreateCaseIfNecessary)} - END");
            }
        }

        /// <summary>
        /// Releases the resolved info services back to the IoC container, last to first. Before any
        /// rule has run the array is empty and nothing is released.
        /// </summary>
        public void Dispose()
        {
            if (_segmentedInfoService != null)
            {
                for (var i = _segmentedInfoService.Length - 1; i >= 0; i--)
                {
                    IocManager.Instance.Release(_segmentedInfoService[i]);
                }
            }

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Entry point for one person and configuration. The optional company and branch ids, for
        /// the person and for the operation, are copied onto the alert and drive GetJobDestination.
        /// An alert is generated only when the skip check passes and the rule set matches.
        /// AlertGenerationProcessCompleted is raised at the end whether or not an alert was
        /// created, but an exception skips it and propagates after the END log line.
        /// </summary>
        public void ExecuteAlertGenerationProcess(SqlServerApi dbapi,
                                                  SosAlertConfigurationDto config,
                                                  long personId,
                                                  int? empresaPersonaId,
                                                  int? sucursalPersonaId,
                                                  int? empresaOperacionId,
                                                  int? sucursalOperacionId)
        {
            LogInfo($"{nameof(ExecuteAlertGenerationProcess)} - START");

            try
            {
                LogInfo($"{nameof(ExecuteAlertGenerationProcess)} - Processing alert: {config.Name} ({config.Id})");
                LogInfo($"{nameof(ExecuteAlertGenerationProcess)} - Processing person: {personId}");

                // This first skip check runs without the lock. PerformDatabaseOperations repeats
                // it under the per-tenant lock before writing.
                if (ShouldGenerateAlertForPerson(dbapi, config, personId))
                {
                    SosAlertOriginInformation info;

                    // The rule-set time is logged at warning level on every run, including runs
                    // where a rule throws.
                    var sw = Stopwatch.StartNew();

                    try
                    {
                        info = ExecuteRuleSetForPerson(config.RuleSet, personId);
                    }
                    finally
                    {
                        sw.Stop();

                        LogWarn($"{nameof(ExecuteRuleSetForPerson)} took: {sw.ElapsedMilliseconds} ms");
                    }

                    // MatchKind.All needs at least one result and all of them matching, so an
                    // empty rule set never alerts; MatchKind.Some needs any match. Example:
                    // results true, false, true alert under Some but not under All. Any other
                    // MatchKind value produces no alert.
                    if (
                        (config.RuleSet.RuleMatching == MatchKind.All && info.Rules.Any() && info.Rules.All(x => x.IsMatch)) ||
                        (config.RuleSet.RuleMatching == MatchKind.Some && info.Rules.Any(x => x.IsMatch))
                    )
                    {
                        GenerateAlert(dbapi, config, personId, empresaPersonaId, sucursalPersonaId, empresaOperacionId, sucursalOperacionId, info);
                    }
                }

                Notifications.AlertGenerationProcessCompleted();
            }
            finally
            {
                LogInfo($"{nameof(ExecuteAlertGenerationProcess)} - END");
            }
        }

        /// <summary>
        /// Runs each rule in rule-set order and collects the results in that same order; they later
        /// become the alert's origin rows. The info service is chosen by an exact ServiceName
        /// match, and the first one wins if several share a name. Each async rule call is waited on
        /// synchronously, blocking the calling thread. GetAwaiter().GetResult() rethrows the rule's
        /// own exception instead of an AggregateException.
        /// </summary>
        private SosAlertOriginInformation ExecuteRuleSetForPerson(RuleSet ruleSet, long personId)
        {
            LogInfo($"{nameof(ExecuteRuleSetForPerson)} - START");

            // Resolution normally happens once per instance, and the array stays filled until
            // Dispose. If the container returns no implementations the array is empty again, so
            // resolution repeats on the next call.
            if (_segmentedInfoService == null || _segmentedInfoService.Length == 0)
            {
                _segmentedInfoService = IocManager.Instance.ResolveAll<Data.InfoServices.ISegmentedInfoService>();
            }

            try
            {
                var info = new SosAlertOriginInformation();

                foreach (var rule in ruleSet.Rules)
                {
                    var infoService = _segmentedInfoService.FirstOrDefault(x => x.ServiceName == rule.InfoServiceName);

                    // A rule that names an unknown service aborts the whole rule set, and no
                    // partial result is returned.
                    if (infoService == null)
                    {
                        throw new InvalidOperationException($"Service '{rule.InfoServiceName}' not found!");
                    }

                    // Results are added in the same order as ruleSet.Rules, which fixes the order
                    // of the AlertOriginRule rows.
                    info.Rules.Add(infoService.ExecuteRuleAsync(_tenantId, personId, rule).GetAwaiter().GetResult());
                }

                return info;
            }
            finally
            {
                LogInfo($"{nameof(ExecuteRuleSetForPerson)} - END");
            }
        }

        /// <summary>
        /// Builds the SQL from the statement with the insert builder, logs it with the message,
        /// executes it and disposes the command. Used for rows whose generated id is not needed;
        /// inserts that need the id call ExecuteNonQueryAndGetId directly.
        /// </summary>
        private void ExecuteStatement(SqlServerApi dbapi, InsertStatement statement, string message)
        {
            using (var cmd = dbapi.InsertCmdBuilder.BuildCommand(statement))
            {
                _logger.WriteCommand(cmd, message);
                dbapi.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Same pattern as the insert overload, using the update builder.
        /// </summary>
        private void ExecuteStatement(SqlServerApi dbapi, UpdateStatement statement, string message)
        {
            using (var cmd = dbapi.UpdateCmdBuilder.BuildCommand(statement))
            {
                _logger.WriteCommand(cmd, message);
                dbapi.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Prepares everything an alert needs before any write: the person, the in-memory alert,
        /// its snapshot, the destination OU and official, the case decision and, for a standalone
        /// alert, the workflow start request. Only reads happen here; all inserts and updates
        /// happen in PerformDatabaseOperations.
        /// </summary>
        private void GenerateAlert(SqlServerApi dbapi,
                                   SosAlertConfigurationDto config,
                                   long personId,
                                   int? empresaPersonaId,
                                   int? sucursalPersonaId,
                                   int? empresaOperacionId,
                                   int? sucursalOperacionId,
                                   SosAlertOriginInformation info)
        {
            Person person;
            SosAlert alert;
            SosAlertClobData clobData;
            SosAlertSnapshot snapshot;
            SosCase sosCase = null;
            SosAlert activeAlert = null;
            long? oUTratamientoId;
            long? oficialCuentaId;
            StartWorkflow startWorkflow = null;

            LogInfo($"{nameof(GenerateAlert)} - START");

            try
            {
                // The person supplies the name written into the creation log and the workflow's
                // PersonId.
                person = dbapi.GetPerson(personId);

                // AlertNo is overwritten in PerformDatabaseOperations with the tenant's next alert
                // number on each attempt. The creation time set here is also the timestamp of
                // every system log row written for this alert and of any new case.
                alert = new SosAlert
                {
                    AlertNo = int.MinValue,
                    AlertConfigurationId = config.Id,
                    PersonId = personId,
                    CreatedOnUtc = Clock.Now.Truncate(),
                    CreatedByUserId = _userId,
                    EmpresaPersonaId = empresaPersonaId,
                    SucursalPersonaId = sucursalPersonaId,
                    EmpresaOperacionId = empresaOperacionId,
                    SucursalOperacionId = sucursalOperacionId,
                    Qualification = SosAlertQualification.Undefined,
                };

                clobData = new SosAlertClobData();

                // Expiration is set only for a positive day count. A null or zero count leaves
                // ExpirationDate null, so the insert omits that column and the workflow gets no
                // expiration. Example: 30 days gives CreatedOnUtc plus 30 days.
                if (config.DaysToExpiration != null && config.DaysToExpiration > 0)
                {
                    alert.ExpirationDate = alert.CreatedOnUtc.AddDays(config.DaysToExpiration.Value);
                }

                // The snapshot is null when the person has no accumulator rows. SerializedSnapshot
                // then stays unset and the clob row is inserted without it.
                snapshot = TakeSnapshot(dbapi, personId);

                if (snapshot != null)
                {
                    clobData.SerializedSnapshot = snapshot.SerializeToJson();
                }

                (oUTratamientoId, oficialCuentaId) = GetJobDestination(dbapi, config, alert);

                // A null or non-positive official id leaves OficialCuentaUserId unset, because a
                // lifted comparison with null is false.
                if (oficialCuentaId > NumericConstants.ZeroInt64)
                {
                    alert.OficialCuentaUserId = oficialCuentaId;
                }

                // With grouping in cases on, an alert that joins a person's untreated alert takes
                // that alert's case and builds no workflow request of its own.
                (sosCase, activeAlert) = CreateCaseIfNecessary(IocManager.Instance.Resolve<IUnitOfWorkManager>().Current.GetDbContext<ComplianceDbContext>(), config, alert);

                // Only an alert that joins no existing untreated alert gets a workflow request.
                // The official becomes the assignee and the OU the treatment unit. The event type
                // carries the configuration id, for example "Sos.Alert:12" for configuration 12.
                if (activeAlert == null)
                {
                    startWorkflow = new StartWorkflow
                    {
                        WorkflowId = config.WorkflowId,
                        EventName = config.Name,
                        EventType = $"Sos.Alert:{config.Id}",
                        EventSource = "SosModule",
                        EventExpirationDate = alert.ExpirationDate,
                        AssignedUserId = oficialCuentaId,
                        OUTreatmentId = oUTratamientoId,
                        PersonId = person.Id,
                    };
                }

                // startWorkflow is null exactly when activeAlert is non-null.
                PerformDatabaseOperations(dbapi, config, info, person, alert, clobData, sosCase, activeAlert, startWorkflow);
            }
            finally
            {
                LogInfo($"{nameof(GenerateAlert)} - END");
            }
        }

        /// <summary>
        /// Loads every accumulator row of the person, joined to its configuration, and maps each
        /// row to a SosAcumulator with its configuration nested inside. Columns are read by
        /// position, so the select list must keep the order that matches indexes 0 to 16. Only
        /// PersonId is checked for DBNull; the other columns must hold values for the typed
        /// getters. Timing is logged as a warning only above 9 ms.
        /// </summary>
        private List<SosAcumulator> GetAcumulatorsForPerson(SqlServerApi dbapi, long personId)
        {
            LogInfo($"{nameof(GetAcumulatorsForPerson)} - START");

            try
            {
                // The capacity of 1024 only pre-sizes the list; more rows simply grow it.
                var acumulators = new List<SosAcumulator>(1024);

                using (var cmd = dbapi.CreateCommand(CommandType.Text, NumericConstants.ZeroInt32))
                {
                    cmd.CommandText = @"select a.[Id], a.[TenantId], a.[AcumulatorId], a.[PersonId], a.[PeriodKind], a.[StartOfPeriod]
                                           , a.[EndOfPeriod], a.[Count], a.[Total], a.[Average], a.[AnualAverage], a.[Maximum], a.[Minimum]
                                           , b.[Id] as AcumulatorConfigurationId, b.[Name], b.[Business], b.[RiskLevel]
                                        from [Sos].[Acumulator] a
                                        left join [Sos].[AcumulatorConfiguration] b on b.[Id] = a.[AcumulatorId]
                                       where a.[PersonId] = @p_PersonId";
                    // Typed as BIGINT to match the long person id.
                    cmd.Parameters.Add(new SqlParameter("@p_PersonId", SqlDbType.BigInt) { Value = personId });

                    _logger.WriteCommand(cmd, $"Getting acumulators for person: '{personId}'.");

                    var sw = Stopwatch.StartNew();

                    using (var dr = dbapi.ExecuteReader(cmd))
                    {
                        while (dr.Read())
                        {
                            // Each row becomes one accumulator. Business is parsed from its stored
                            // name with Enum.Parse, which throws for a name that is not in
                            // SosBusinesses; that failure then aborts the snapshot and the alert.
                            acumulators.Add(new SosAcumulator
                            {
                                Id = dr.GetString(0),
                                TenantId = dr.GetInt32(1),
                                AcumulatorId = dr.GetInt64(2),
                                PersonId = dr.IsDBNull(3) ? null : dr.GetInt64(3),
                                PeriodKind = dr.GetString(4),
                                StartOfPeriod = dr.GetDateTime(5),
                                EndOfPeriod = dr.GetDateTime(6),
                                Count = dr.GetInt64(7),
                                Total = dr.GetDecimal(8),
                                Average = dr.GetDecimal(9),
                                AnualAverage = dr.GetDecimal(10),
                                Maximum = dr.GetDecimal(11),
                                Minimum = dr.GetDecimal(12),
                                AcumulatorConfiguration = new SosAcumulatorConfiguration
                                {
                                    Id = dr.GetInt64(13),
                                    Name = dr.GetString(14),
                                    Business = Enum.Parse<SosBusinesses>(dr.GetString(15)),
                                    RiskLevel = dr.GetInt32(16),
                                },
                            });
                        }
                    }

                    sw.Stop();

                    // Reads of 9 ms or less are not reported; slower ones get the [PERF] tag.
                    if (sw.ElapsedMilliseconds > 9)
                    {
                        LogWarn($"[PERF] {nameof(GetAcumulatorsForPerson)} took: {sw.ElapsedMilliseconds} ms");
                    }
                }

                return acumulators;
            }
            finally
            {
                LogInfo($"{nameof(GetAcumulatorsForPerson)} - END");
            }
        }

        /// <summary>
        /// Returns (organization unit, account official user) for the alert's workflow, chosen by
        /// config.WorkflowMappingMode. Only the OficialCuentaCliente mode can return an official;
        /// the four company and branch modes return just an OU with a null official. Each mode's
        /// block returns on success. When a lookup finds nothing, control falls through the later
        /// blocks, which test other modes, and ends at (null, null). A mode not handled here also
        /// yields (null, null).
        /// </summary>
        private (long?, long?) GetJobDestination(SqlServerApi dbapi, SosAlertConfigurationDto config, SosAlert alert)
        {
            LogInfo($"{nameof(GetJobDestination)} - START");

            try
            {
                // The official comes from the person's customer row. It counts only if that row
                // belongs to this tenant, is not deleted and has the official column set.
                if (config.WorkflowMappingMode == SosWorkflowMappingMode.OficialCuentaCliente)
                {
                    LogDebug($"{nameof(GetJobDestination)} - Getting OU and oficial de cuenta cliente: {alert.PersonId}");

                    using (var cmd = dbapi.CreateCommand(CommandType.Text, NumericConstants.ZeroInt32))
                    {
                        long? oficialCuentaId;

                        cmd.CommandText = @"select [TenantId] , [IsDeleted] , [OficialCuentaUserId] 
                                                 from [People].[Customer] with (nolock)
                                                where [PersonId] = @p_PersonId";
                        cmd.Parameters.Add(new SqlParameter("@p_PersonId", SqlDbType.BigInt) { Value = alert.PersonId });

                        // Only the first row returned is examined; if it fails the checks, no
                        // other row is tried.
                        using (var dr = dbapi.ExecuteReader(cmd))
                        {
                            if (dr.Read())
                            {
                                if (dr.GetInt32(NumericConstants.ZeroInt32) == _tenantId &&
                                    dr.GetBoolean(NumericConstants.OneInt32) == false &&
                                    !dr.IsDBNull(NumericConstants.TwoInt32))
                                {
                                    oficialCuentaId = dr.GetInt64(NumericConstants.TwoInt32);

                                    using (var cmd1 = dbapi.CreateCommand(CommandType.Text, NumericConstants.ZeroInt32))
                                    {
                                        using (var cmd2 = dbapi.CreateCommand(CommandType.Text, NumericConstants.ZeroInt32))
                                        {
                                            cmd1.CommandText = @"select count(1) from [dbo].[AbpUserOrganizationUnits]
                                                               where [TenantId] = @p_TenantId
                                                                 and [UserId] = @p_UserId";
                                            cmd1.Parameters.Add(new SqlParameter("@p_TenantId", SqlDbType.Int) { Value = _tenantId });
                                            cmd1.Parameters.Add(new SqlParameter("@p_UserId", SqlDbType.BigInt) { Value = oficialCuentaId });

                                            // The official's OU is used only when the user belongs
                                            // to exactly one organization unit in this tenant.
                                            // Example: a user in two OUs gives a count of 2, so
                                            // this mode yields (null, null) and no official is
                                            // assigned.
                                            if (dbapi.ExecuteCountStatement(cmd1) == 1)
                                            {
                                                cmd2.CommandText = @"select [OrganizationUnitId] from [dbo].[AbpUserOrganizationUnits] with (nolock)
                                                                   where [TenantId] = @p_TenantId
                                                                     and [UserId] = @p_UserId";
                                                cmd2.Parameters.Add(new SqlParameter("@p_TenantId", SqlDbType.Int) { Value = _tenantId });
                                                cmd2.Parameters.Add(new SqlParameter("@p_UserId", SqlDbType.BigInt) { Value = oficialCuentaId });

                                                // Reads that single membership. The OU and the
                                                // official are returned together, which later adds
                                                // the extra "OficialCuenta" system log line.
                                                using (var dr1 = dbapi.ExecuteReader(cmd2))
                                                {
                                                    if (dr1.Read())
                                                    {
                                                        var oUTratamientoId = dr1.GetInt64(0);

                                                        LogDebug($"{nameof(GetJobDestination)} - Found OU and oficial cuenta cliente: {oUTratamientoId} / {oficialCuentaId}");

                                                        return (oUTratamientoId, oficialCuentaId);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Operation-company mode needs EmpresaOperacionId and maps it to the company-level
                // OU, which is the row whose SucursalId is null.
                if (config.WorkflowMappingMode == SosWorkflowMappingMode.EmpresaOperacion)
                {
                    if (alert.EmpresaOperacionId != null)
                    {
                        LogDebug($"{nameof(GetJobDestination)} - Getting OU for empresa operación: {alert.EmpresaOperacionId}");

                        using (var cmd = dbapi.CreateCommand(CommandType.Text, NumericConstants.ZeroInt32))
                        {
                            cmd.CommandText = @"select [OrganizationUnitId] from [dbo].[OrganizationUnitDetails] with (nolock)
                                                where [TenantId] = @p_TenantId
                                                  and [EmpresaId] = @p_EmpresaId
                                                  and [SucursalId] is null";
                            cmd.Parameters.Add(new SqlParameter("@p_TenantId", SqlDbType.Int) { Value = _tenantId });
                            cmd.Parameters.Add(new SqlParameter("@p_EmpresaId", SqlDbType.Int) { Value = alert.EmpresaOperacionId.Value });

                            using (var dr = dbapi.ExecuteReader(cmd))
                            {
                                if (dr.Read())
                                {
                                    var oUTratamientoId = dr.GetInt64(0);

                                    LogDebug($"{nameof(GetJobDestination)} - Found OU for empresa operación: {oUTratamientoId}");

                                    return (oUTratamientoId, null);
                                }
                            }
                        }
                    }
                }

                // Same company-level lookup, keyed by the person's company.
                if (config.WorkflowMappingMode == SosWorkflowMappingMode.EmpresaPersona)
                {
                    if (alert.EmpresaPersonaId != null)
                    {
                        LogDebug($"GetJobDestinationAsync - Getting OU for empresa persona: {alert.EmpresaPersonaId}");

                        using (var cmd = dbapi.CreateCommand(CommandType.Text, NumericConstants.ZeroInt32))
                        {
                            cmd.CommandText = @"select [OrganizationUnitId] from [dbo].[OrganizationUnitDetails] with (nolock)
                                                where [TenantId] = @p_TenantId
                                                  and [EmpresaId] = @p_EmpresaId
                                                  and [SucursalId] is null";
                            cmd.Parameters.Add(new SqlParameter("@p_TenantId", SqlDbType.Int) { Value = _tenantId });
                            cmd.Parameters.Add(new SqlParameter("@p_EmpresaId", SqlDbType.Int) { Value = alert.EmpresaPersonaId.Value });

                            using (var dr = dbapi.ExecuteReader(cmd))
                            {
                                if (dr.Read())
                                {
                                    var oUTratamientoId = dr.GetInt64(0);

                                    LogDebug($"{nameof(GetJobDestination)} - Found OU for empresa persona: {oUTratamientoId}");

                                    return (oUTratamientoId, null);
                                }
                            }
                        }
                    }
                }

                // Operation-branch mode needs both the company and branch ids, and the OU row must
                // match both exactly. If either id is missing, no query runs.
                if (config.WorkflowMappingMode == SosWorkflowMappingMode.GrupoEmpresaSucursalOperacion)
                {
                    if (alert.EmpresaOperacionId != null && alert.SucursalOperacionId != null)
                    {
                        LogDebug($"{nameof(GetJobDestination)} - Getting OU for empresa/sucursal operación: {alert.EmpresaOperacionId} / {alert.SucursalOperacionId}");

                        using (var cmd = dbapi.CreateCommand(CommandType.Text, NumericConstants.ZeroInt32))
                        {
                            cmd.CommandText = @"select [OrganizationUnitId] from [dbo].[OrganizationUnitDetails] with (nolock)
                                                where [TenantId] = @p_TenantId
                                                  and [EmpresaId] = @p_EmpresaId
                                                  and [SucursalId] = @p_SucursalId";
                            cmd.Parameters.Add(new SqlParameter("@p_TenantId", SqlDbType.Int) { Value = _tenantId });
                            cmd.Parameters.Add(new SqlParameter("@p_EmpresaId", SqlDbType.Int) { Value = alert.EmpresaOperacionId.Value });
                            cmd.Parameters.Add(new SqlParameter("@p_SucursalId", SqlDbType.Int) { Value = alert.SucursalOperacionId.Value });

                            using (var dr = dbapi.ExecuteReader(cmd))
                            {
                                if (dr.Read())
                                {
                                    var oUTratamientoId = dr.GetInt64(0);

                                    LogDebug($"{nameof(GetJobDestination)} - Found OU for empresa/sucursal operación: {oUTratamientoId}");

                                    return (oUTratamientoId, null);
                                }
                            }
                        }
                    }
                }

                // Same branch-level lookup, keyed by the person's company and branch.
                if (config.WorkflowMappingMode == SosWorkflowMappingMode.GrupoEmpresaSucursalPersona)
                {
                    if (alert.EmpresaPersonaId != null && alert.SucursalPersonaId != null)
                    {
                        LogDebug($"{nameof(GetJobDestination)} - Getting OU for empresa/sucursal persona: {alert.EmpresaPersonaId} / {alert.SucursalPersonaId}");

                        using (var cmd = dbapi.CreateCommand(CommandType.Text, NumericConstants.ZeroInt32))
                        {
                            cmd.CommandText = @"select [OrganizationUnitId] from [dbo].[OrganizationUnitDetails] with (nolock)
                                                where [TenantId] = @p_TenantId
                                                  and [EmpresaId] = @p_EmpresaId
                                                  and [SucursalId] = @p_SucursalId";
                            cmd.Parameters.Add(new SqlParameter("@p_TenantId", SqlDbType.Int) { Value = _tenantId });
                            cmd.Parameters.Add(new SqlParameter("@p_EmpresaId", SqlDbType.Int) { Value = alert.EmpresaPersonaId.Value });
                            cmd.Parameters.Add(new SqlParameter("@p_SucursalId", SqlDbType.Int) { Value = alert.SucursalPersonaId.Value });

                            using (var dr = dbapi.ExecuteReader(cmd))
                            {
                                if (dr.Read())
                                {
                                    var oUTratamientoId = dr.GetInt64(0);

                                    LogDebug($"{nameof(GetJobDestination)} - Found OU for empresa/sucursal persona: {oUTratamientoId}");

                                    return (oUTratamientoId, null);
                                }
                            }
                        }
                    }
                }

                // Reached when no mode applied or its lookup found nothing; the alert then has no
                // OU and no official.
                return (null, null);
            }
            finally
            {
                LogDebug("GetOUTratamientoAsync - END");
            }
        }

        /// <summary>
        /// Looks up a text in the "Sos" localization source.
        /// </summary>
        private string L(string n) => _localizationManager.GetString("Sos", n);

        /// <summary>
        /// Fills the localized text's {0}, {1}… placeholders in argument order. For example,
        /// AlertCreated gets the alert number, configuration name and person name.
        /// </summary>
        private string L(string n, params object[] args) => string.Format(L(n), args);

        /// <summary>
        /// Every log helper uses the same prefix: tenant id right-aligned in 5 characters and
        /// execution id left-aligned in 50. Tenant 42 prints as "[   42]", so lines from one run
        /// stay column-aligned.
        /// </summary>
        private void LogDebug(string message)
        {
            _logger.Debug($"[{_tenantId,5}][{_executionId,-50}] - {message}");
        }

        private void LogError(string message)
        {
            _logger.Error($"[{_tenantId,5}][{_executionId,-50}] - {message}");
        }

        private void LogInfo(string message)
        {
            _logger.Info($"[{_tenantId,5}][{_executionId,-50}] - {message}");
        }

        private void LogWarn(string message)
        {
            _logger.Warn($"[{_tenantId,5}][{_executionId,-50}] - {message}");
        }

        /// <summary>
        /// Writes the alert and everything attached to it inside one transaction, in this order:
        /// alert row, clob data, creation log, case insert or update, origin rules with their
        /// labels and records or operations, then the workflow start with its reference and log. A
        /// failure before the commit rolls the attempt back. Up to three attempts are made, and
        /// each one draws fresh alert and case numbers. Everything runs under the tenant's lock, so
        /// alerts of one tenant are written one at a time within this process.
        /// </summary>
        private void PerformDatabaseOperations(SqlServerApi dbapi,
                                               SosAlertConfigurationDto config,
                                               SosAlertOriginInformation info,
                                               Person person,
                                               SosAlert alert,
                                               SosAlertClobData clobData,
                                               SosCase sosCase,
                                               SosAlert activeAlert,
                                               StartWorkflow startWorkflow
        )
        {
            LogInfo($"{nameof(PerformDatabaseOperations)} - START");

            try
            {
                // GetOrAdd returns the same object for a tenant every time, because entries are
                // never removed, so all instances lock on one monitor per tenant. The new object
                // passed in is discarded once the key exists.
                lock (s_lockDictionary.GetOrAdd(_tenantId, new object()))
                {
                    // Re-check under the lock. Of two threads that both passed the first check for
                    // the same person, the second sees the alert the first one committed. With
                    // SosAlertSkipOption.Nothing the check always passes, so this guard has no
                    // effect.
                    if (!ShouldGenerateAlertForPerson(dbapi, config, alert.PersonId))
                    {
                        _logger.Info($"Skipped alert generation for person {alert.PersonId} as one was generated for another thread.");

                        return;
                    }

                    // Numerator keys are per tenant; for example, tenant 7 uses "Sos.Alert@7" and
                    // "Sos.Case@7".
                    var alertSeqTenantKey = $"Sos.Alert@{_tenantId}";
                    var sosCaseSeqTenantKey = $"Sos.Case@{_tenantId}";

                    long alertId;
                    string workflowInstanceId;
                    // Cleared only when the alert joins an existing case, in which case no
                    // workflow is started for it.
                    var doSendNotification = true;

                    // round counts the remaining attempts: 3, 2, 1. When the attempt with round 1
                    // fails, the error is logged and rethrown.
                    var round = 3;

                    do
                    {
                        try
                        {
                            var sw = Stopwatch.StartNew();

                            dbapi.BeginTransaction();

                            // The number is drawn inside the transaction and stored back with
                            // CreateOrUpdateNumerator only after the alert row is inserted. Each
                            // retry calls GetNextNumerator again and overwrites AlertNo.
                            var alertNum = dbapi.GetNextNumerator(_tenantId, alertSeqTenantKey);

                            alert.AlertNo = alertNum.LastValue;

                            var insertAlert = new InsertStatement(new DatabaseObject("Sos", "Alert"));

                            // AutonumericColumn together with ExecuteNonQueryAndGetId makes
                            // alertId the database-generated key that every later row refers to.
                            insertAlert.Columns.Add(new AutonumericColumn());
                            insertAlert.Columns.Add(new SetColumn("TenantId", DataType.Int, _tenantId));
                            insertAlert.Columns.Add(new SetColumn("AlertConfigurationId", DataType.Int, alert.AlertConfigurationId));
                            insertAlert.Columns.Add(new SetColumn("AlertNo", DataType.Int, alert.AlertNo));
                            insertAlert.Columns.Add(new SetColumn("PersonId", DataType.BigInt, alert.PersonId));
                            insertAlert.Columns.Add(new SetColumn("CreatedOnUtc", DataType.DateTime, alert.CreatedOnUtc));
                            insertAlert.Columns.Add(new SetColumn("CreatedByUserId", DataType.BigInt, alert.CreatedByUserId));
                            insertAlert.Columns.Add(new SetColumn("EmpresaPersonaId", DataType.Int, alert.EmpresaPersonaId));
                            insertAlert.Columns.Add(new SetColumn("SucursalPersonaId", DataType.Int, alert.SucursalPersonaId));
                            insertAlert.Columns.Add(new SetColumn("EmpresaOperacionId", DataType.Int, alert.EmpresaOperacionId));
                            insertAlert.Columns.Add(new SetColumn("SucursalOperacionId", DataType.Int, alert.SucursalOperacionId));
                            // Qualification is stored as the enum name, which is Undefined for new
                            // alerts.
                            insertAlert.Columns.Add(new SetColumn("Qualification", DataType.NVarChar, Enum.GetName(alert.Qualification)));

                            // A null expiration omits the column instead of writing it.
                            if (alert.ExpirationDate != null)
                            {
                                insertAlert.Columns.Add(new SetColumn("ExpirationDate", DataType.DateTime, alert.ExpirationDate));
                            }

                            using (var cmd = dbapi.InsertCmdBuilder.BuildCommand(insertAlert))
                            {
                                _logger.WriteCommand(cmd, $"Creating alert {alert.AlertNo}...");

                                alertId = dbapi.ExecuteNonQueryAndGetId<long>(cmd);
                            }

                            // Stores the drawn alert number only after the alert row exists.
                            alertNum.CreateOrUpdateNumerator(dbapi);

                            // The clob row is keyed by the alert's id; the snapshot column is left
                            // out when there is no snapshot.
                            var insertAlertClobData = new InsertStatement(new DatabaseObject("Sos", "AlertClobData"));

                            insertAlertClobData.Columns.Add(new SetColumn("AlertId", DataType.BigInt, alertId));
                            insertAlertClobData.Columns.Add(new SetColumn("TenantId", DataType.Int, _tenantId));
                            if (clobData.SerializedSnapshot.IsPresent())
                            {
                                insertAlertClobData.Columns.Add(new SetColumn("SerializedSnapshot", DataType.NText, clobData.SerializedSnapshot));
                            }

                            ExecuteStatement(dbapi, insertAlertClobData, $"Creating alert clob data for alert {alert.AlertNo}...");

                            var insertAlertSystemLog = new InsertStatement(new DatabaseObject("Sos", "AlertSystemLog"));

                            insertAlertSystemLog.Columns.Add(new SetColumn("TenantId", DataType.Int, _tenantId));
                            insertAlertSystemLog.Columns.Add(new SetColumn("AlertId", DataType.BigInt, alertId));
                            insertAlertSystemLog.Columns.Add(new SetColumn("LogKind", DataType.NVarChar, "Informative"));
                            // The creation log text is localized and filled with the alert number,
                            // configuration name and person name.
                            insertAlertSystemLog.Columns.Add(new SetColumn("LogData", DataType.NText, L("SosAlert.SystemLog.AlertCreated", alert.AlertNo, config.Name, person.Name)));
                            insertAlertSystemLog.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, alert.CreatedOnUtc));
                            insertAlertSystemLog.Columns.Add(new SetColumn("CreatorUserId", DataType.BigInt, alert.CreatedByUserId));

                            ExecuteStatement(dbapi, insertAlertSystemLog, $"Creating alert {alert.AlertNo} system log...");

                            // A null sosCase means no grouping. Id <= 0 marks a case built in
                            // CreateCaseIfNecessary that still has to be inserted; any other Id is
                            // an existing case to update.
                            if (sosCase != null)
                            {
                                if (sosCase.Id <= 0)
                                {
                                    // The case number comes from the tenant's case numerator, in
                                    // the same way as the alert number, and is stored after the
                                    // case rows.
                                    var newNum = dbapi.GetNextNumerator(_tenantId, sosCaseSeqTenantKey);

                                    sosCase.CaseNo = newNum.LastValue;

                                    var insertCase = new InsertStatement(new DatabaseObject("Sos", "Case"));

                                    insertCase.Columns.Add(new SetColumn("TenantId", DataType.Int, _tenantId));
                                    insertCase.Columns.Add(new SetColumn("CaseNo", DataType.Int, sosCase.CaseNo));
                                    insertCase.Columns.Add(new SetColumn("CreatedOnUtc", DataType.DateTime, sosCase.CreatedOnUtc));
                                    insertCase.Columns.Add(new SetColumn("CreatedByUserId", DataType.BigInt, sosCase.CreatedByUserId));
                                    insertCase.Columns.Add(new SetColumn("SystemLog", DataType.NText, sosCase.SystemLog));

                                    // With no active alert, the new alert would be the case's
                                    // origin. Otherwise the older active alert is recorded as the
                                    // origin and its CaseNumber is pointed at the new case, so
                                    // both alerts end up in it.
                                    if (activeAlert == null)
                                    {
                                        insertCase.Columns.Add(new SetColumn("OriginalAlertId", DataType.BigInt, alertId));

                                        ExecuteStatement(dbapi, insertCase, $"Creating case {sosCase.CaseNo}...");
                                    }
                                    else
                                    {
                                        insertCase.Columns.Add(new SetColumn("OriginalAlertId", DataType.BigInt, activeAlert.Id));

                                        ExecuteStatement(dbapi, insertCase, $"Creating case {sosCase.CaseNo}...");

                                        var updateActiveAlert = new UpdateStatement(new DatabaseObject("Sos", "Alert"));

                                        updateActiveAlert.Columns.Add(new SetColumn("CaseNumber", DataType.BigInt, sosCase.CaseNo));
                                        updateActiveAlert.WhereConditions.Add(
                                            new SearchCondition(
                                                new ValuePredicate(new PredicateColumn("Id", DataType.BigInt), ComparisonOperator.EqualTo, activeAlert.Id)
                                            )
                                        );

                                        ExecuteStatement(dbapi, updateActiveAlert, $"Updating active alert: {alert.AlertNo} case reference to case: {sosCase.CaseNo}...");
                                    }

                                    // Stores the drawn case number once the case and the active
                                    // alert's reference are written.
                                    newNum.CreateOrUpdateNumerator(dbapi);
                                }
                                else
                                {
                                    // Joining an existing case replaces the stored log with the
                                    // text rebuilt in CreateCaseIfNecessary. The active alert gets
                                    // a log line naming this alert and the case, and this alert
                                    // starts no workflow of its own.
                                    doSendNotification = false;

                                    var updateCase = new UpdateStatement(new DatabaseObject("Sos", "Case"));

                                    updateCase.Columns.Add(new SetColumn("SystemLog", DataType.NText, sosCase.SystemLog));
                                    updateCase.WhereConditions.Add(
                                        new SearchCondition(
                                            new ValuePredicate(new PredicateColumn("Id", DataType.BigInt), ComparisonOperator.EqualTo, sosCase.Id)
                                        )
                                    );

                                    ExecuteStatement(dbapi, updateCase, $"Updating case {sosCase.CaseNo} system log...");

                                    insertAlertSystemLog = new InsertStatement(new DatabaseObject("Sos", "AlertSystemLog"));

                                    insertAlertSystemLog.Columns.Add(new SetColumn("TenantId", DataType.Int, _tenantId));
                                    insertAlertSystemLog.Columns.Add(new SetColumn("AlertId", DataType.BigInt, activeAlert.Id));
                                    insertAlertSystemLog.Columns.Add(new SetColumn("LogKind", DataType.NVarChar, "Informative"));
                                    insertAlertSystemLog.Columns.Add(new SetColumn("LogData", DataType.NText, L("SosAlert.SystemLog.AlertAddedThroughCase", alert.AlertNo, sosCase.CaseNo)));
                                    insertAlertSystemLog.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, alert.CreatedOnUtc));
                                    insertAlertSystemLog.Columns.Add(new SetColumn("CreatorUserId", DataType.BigInt, alert.CreatedByUserId));

                                    ExecuteStatement(dbapi, insertAlertSystemLog, $"Creating active alert #{activeAlert.AlertNo} system log...");
                                }

                                // On both the new-case and existing-case paths, this alert gets
                                // the case number and a log line saying it was added to the case.
                                alert.CaseNumber = sosCase.CaseNo;

                                var updateAlert = new UpdateStatement(new DatabaseObject("Sos", "Alert"));

                                updateAlert.Columns.Add(new SetColumn("CaseNumber", DataType.BigInt, alert.CaseNumber));
                                updateAlert.WhereConditions.Add(
                                    new SearchCondition(
                                        new ValuePredicate(new PredicateColumn("Id", DataType.BigInt), ComparisonOperator.EqualTo, alertId)
                                    )
                                );

                                ExecuteStatement(dbapi, updateAlert, $"Updating alert {alert.AlertNo} case reference to case {sosCase.CaseNo}...");

                                insertAlertSystemLog = new InsertStatement(new DatabaseObject("Sos", "AlertSystemLog"));

                                insertAlertSystemLog.Columns.Add(new SetColumn("TenantId", DataType.Int, _tenantId));
                                insertAlertSystemLog.Columns.Add(new SetColumn("AlertId", DataType.BigInt, alertId));
                                insertAlertSystemLog.Columns.Add(new SetColumn("LogKind", DataType.NVarChar, "Informative"));
                                insertAlertSystemLog.Columns.Add(new SetColumn("LogData", DataType.NText, L("SosAlert.SystemLog.AlertAddedToCase", sosCase.CaseNo)));
                                insertAlertSystemLog.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, alert.CreatedOnUtc));
                                insertAlertSystemLog.Columns.Add(new SetColumn("CreatorUserId", DataType.BigInt, alert.CreatedByUserId));

                                ExecuteStatement(dbapi, insertAlertSystemLog, $"Creating alert {alert.AlertNo} system log...");
                            }

                            LogDebug($"{nameof(PerformDatabaseOperations)} - Creating alert {alert.AlertNo} origin information...");

                            // Each rule result becomes one AlertOriginRule row, in rule-set order.
                            // The generated ruleId links the rule's labels and records.
                            foreach (var rule in info.Rules)
                            {
                                long ruleId;

                                var insertRule = new InsertStatement(new DatabaseObject("Sos", "AlertOriginRule"));

                                insertRule.Columns.Add(new AutonumericColumn());
                                insertRule.Columns.Add(new SetColumn("AlertId", DataType.BigInt, alertId));
                                insertRule.Columns.Add(new SetColumn("TenantId", DataType.Int, _tenantId));
                                insertRule.Columns.Add(new SetColumn("InfoServiceName", DataType.NVarChar, rule.InfoServiceName));
                                insertRule.Columns.Add(new SetColumn("DataSetName", DataType.NVarChar, rule.DataSetName));

                                if (rule.OriginOperation.IsPresent())
                                {
                                    insertRule.Columns.Add(new SetColumn("OriginOperation", DataType.NVarChar, rule.OriginOperation));
                                }

                                // IsMatch is written as 1 or 0 for the bit column.
                                insertRule.Columns.Add(new SetColumn("IsMatch", DataType.Bit, rule.IsMatch ? 1 : 0));
                                insertRule.Columns.Add(new SetColumn("Count", DataType.Int, rule.Count));

                                using (var cmd = dbapi.InsertCmdBuilder.BuildCommand(insertRule))
                                {
                                    _logger.WriteCommand(cmd, "Creating alert origin rule ...");
                                    ruleId = dbapi.ExecuteNonQueryAndGetId<long>(cmd);
                                }

                                // Column labels are stored only for rules without an origin
                                // operation. Each label's position becomes Order, and its text
                                // passes through Ellipse(100).
                                if (string.IsNullOrWhiteSpace(rule.OriginOperation))
                                {
                                    for (var i = 0; i < rule.ColumnLabels.Count; i++)
                                    {
                                        var insertColumnLabel = new InsertStatement(new DatabaseObject("Sos", "AlertOriginRuleColumn"));

                                        insertColumnLabel.Columns.Add(new SetColumn("RuleId", DataType.BigInt, ruleId));
                                        insertColumnLabel.Columns.Add(new SetColumn("TenantId", DataType.Int, _tenantId));
                                        insertColumnLabel.Columns.Add(new SetColumn("Order", DataType.Int, i));
                                        insertColumnLabel.Columns.Add(new SetColumn("ColumnLabel", DataType.NVarChar, rule.ColumnLabels[i].Ellipse(100)));

                                        ExecuteStatement(dbapi, insertColumnLabel, $"Inserting column label for rule {ruleId}...");
                                    }
                                }

                                // With an origin operation, each record becomes one
                                // AlertOriginOperation row holding its id, flagged as not unusual.
                                // Otherwise each column of each record becomes one
                                // AlertOriginRuleRecord row. Example: 2 records of 3 columns give
                                // 6 rows, with RecordNumber 0 to 1 and ColumnOrder 0 to 2.
                                for (var i = 0; i < rule.Records.Count; i++)
                                {
                                    var record = rule.Records[i];

                                    if (rule.OriginOperation.IsPresent())
                                    {
                                        var insertOperation = new InsertStatement(new DatabaseObject("Sos", "AlertOriginOperation"));

                                        insertOperation.Columns.Add(new SetColumn("TenantId", DataType.Int, _tenantId));
                                        insertOperation.Columns.Add(new SetColumn("AlertId", DataType.BigInt, alertId));
                                        insertOperation.Columns.Add(new SetColumn("OperationId", DataType.NVarChar, record.Id));
                                        insertOperation.Columns.Add(new SetColumn("OperationKind", DataType.NVarChar, rule.OriginOperation));
                                        insertOperation.Columns.Add(new SetColumn("IsUnusual", DataType.Bit, 0));

                                        ExecuteStatement(dbapi, insertOperation, $"Inserting operation identifier: {rule.OriginOperation} {record.Id} ...");
                                    }
                                    else
                                    {
                                        for (var j = 0; j < record.Columns.Count; j++)
                                        {
                                            var insertRecord = new InsertStatement(new DatabaseObject("Sos", "AlertOriginRuleRecord"));

                                            insertRecord.Columns.Add(new SetColumn("RuleId", DataType.BigInt, ruleId));
                                            insertRecord.Columns.Add(new SetColumn("TenantId", DataType.Int, _tenantId));
                                            insertRecord.Columns.Add(new SetColumn("OriginIdentifier", DataType.NVarChar, record.Id));
                                            insertRecord.Columns.Add(new SetColumn("RecordNumber", DataType.Int, i));
                                            insertRecord.Columns.Add(new SetColumn("ColumnOrder", DataType.Int, j));
                                            // Empty column values omit ColumnValue; non-empty ones
                                            // pass through Ellipse(200).
                                            if (record.Columns[j].IsPresent())
                                            {
                                                insertRecord.Columns.Add(new SetColumn("ColumnValue", DataType.NVarChar, record.Columns[j].Ellipse(200)));
                                            }

                                            ExecuteStatement(dbapi, insertRecord, $"Inserting column value for rule {ruleId}...");
                                        }
                                    }
                                }
                            }

                            // EventId is the alert number in the integer format: zero decimals
                            // plus the localized group separator, so 12345 becomes "12.345" where
                            // that separator is a dot. Both endpoints carry the database id, not
                            // the alert number.
                            if (doSendNotification)
                            {
                                startWorkflow.EventId = alert.AlertNo.ToString("N", _intnfi);
                                startWorkflow.TreatmentEndpoint = $"app/sos/alerts/treatment/{alertId}";
                                startWorkflow.ViewEndpoint = $"app/sos/alerts/details/{alertId}";

                                // StartWorkflow returns null when the definition fails validation.
                                // Other exceptions reach the catch below, which rolls back and
                                // retries.
                                workflowInstanceId = StartWorkflow(dbapi, config, alert, startWorkflow);

                                // A started workflow is linked to the alert through
                                // WorkflowInstanceId and logged. A null id leaves the alert
                                // without a workflow and logs that instead.
                                if (workflowInstanceId != null)
                                {
                                    var updateAlert = new UpdateStatement(new DatabaseObject("Sos", "Alert"));

                                    updateAlert.Columns.Add(new SetColumn("WorkflowInstanceId", DataType.NVarChar, workflowInstanceId));
                                    updateAlert.WhereConditions.Add(
                                        new SearchCondition(
                                            new ValuePredicate(new PredicateColumn("Id", DataType.BigInt), ComparisonOperator.EqualTo, alertId)
                                        )
                                    );

                                    ExecuteStatement(dbapi, updateAlert, $"Updating alert {alert.AlertNo} workflow reference to: {workflowInstanceId}...");

                                    insertAlertSystemLog = new InsertStatement(new DatabaseObject("Sos", "AlertSystemLog"));

                                    insertAlertSystemLog.Columns.Add(new SetColumn("TenantId", DataType.Int, _tenantId));
                                    insertAlertSystemLog.Columns.Add(new SetColumn("AlertId", DataType.BigInt, alertId));
                                    insertAlertSystemLog.Columns.Add(new SetColumn("LogKind", DataType.NVarChar, "Informative"));
                                    insertAlertSystemLog.Columns.Add(new SetColumn("LogData", DataType.NText, L("SosAlert.SystemLog.AlertWorkflowStarted")));
                                    insertAlertSystemLog.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, alert.CreatedOnUtc));
                                    insertAlertSystemLog.Columns.Add(new SetColumn("CreatorUserId", DataType.BigInt, alert.CreatedByUserId));

                                    ExecuteStatement(dbapi, insertAlertSystemLog, $"Creating alert {alert.AlertNo} system log...");

                                    // Both ids are positive only when GetJobDestination found an
                                    // official and an OU in the official mode, so only that mode
                                    // adds this second log line.
                                    if (startWorkflow.OUTreatmentId > 0 && startWorkflow.AssignedUserId > 0)
                                    {
                                        insertAlertSystemLog = new InsertStatement(new DatabaseObject("Sos", "AlertSystemLog"));

                                        insertAlertSystemLog.Columns.Add(new SetColumn("TenantId", DataType.Int, _tenantId));
                                        insertAlertSystemLog.Columns.Add(new SetColumn("AlertId", DataType.BigInt, alertId));
                                        insertAlertSystemLog.Columns.Add(new SetColumn("LogKind", DataType.NVarChar, "Informative"));
                                        insertAlertSystemLog.Columns.Add(new SetColumn("LogData", DataType.NText, L("SosAlert.SystemLog.AlertWorkflowStarted.OficialCuenta")));
                                        insertAlertSystemLog.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, alert.CreatedOnUtc));
                                        insertAlertSystemLog.Columns.Add(new SetColumn("CreatorUserId", DataType.BigInt, alert.CreatedByUserId));

                                        ExecuteStatement(dbapi, insertAlertSystemLog, $"Creating alert {alert.AlertNo} system log...");
                                    }
                                }
                                else
                                {
                                    insertAlertSystemLog = new InsertStatement(new DatabaseObject("Sos", "AlertSystemLog"));

                                    insertAlertSystemLog.Columns.Add(new SetColumn("TenantId", DataType.Int, _tenantId));
                                    insertAlertSystemLog.Columns.Add(new SetColumn("AlertId", DataType.BigInt, alertId));
                                    insertAlertSystemLog.Columns.Add(new SetColumn("LogKind", DataType.NVarChar, "Informative"));
                                    insertAlertSystemLog.Columns.Add(new SetColumn("LogData", DataType.NText, L("SosAlert.SystemLog.AlertWorkflowNotStarted")));
                                    insertAlertSystemLog.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, alert.CreatedOnUtc));
                                    insertAlertSystemLog.Columns.Add(new SetColumn("CreatorUserId", DataType.BigInt, alert.CreatedByUserId));

                                    ExecuteStatement(dbapi, insertAlertSystemLog, $"Creating alert {alert.AlertNo} system log...");
                                }
                            }

                            // The commit comes after the workflow start, so all of this alert's
                            // rows become visible together.
                            dbapi.CommitTransaction();

                            sw.Stop();

                            if (sw.ElapsedMilliseconds > 9)
                            {
                                LogWarn($"[PERF] {nameof(PerformDatabaseOperations)} took: {sw.ElapsedMilliseconds} ms");
                            }

                            // Success leaves the retry loop directly.
                            return;
                        }
                        catch (Exception ex)
                        {
                            // Any exception from any step, numerator and workflow calls included,
                            // rolls back this attempt.
                            dbapi.RollbackTransaction();

                            if (round == 1)
                            {
                                _logger.Error($"{nameof(PerformDatabaseOperations)} failed", ex);

                                throw;
                            }
                            else
                            {
                                _logger.Warn($"{nameof(PerformDatabaseOperations)} failes, retrying...", ex);
                            }
                        }

                        // Decremented only after a failed attempt that was not the last; the
                        // attempt with round 1 has already rethrown.
                        round--;

                    } while (round > NumericConstants.ZeroInt32);
                }
            }
            finally
            {
                LogInfo($"{nameof(PerformDatabaseOperations)} - END");
            }
        }

        /// <summary>
        /// Returns false when the configuration's skip option finds an earlier alert for the same
        /// person and configuration inside its window, counting only alerts with ForcedClosure = 0.
        /// Windows are built from the date of Clock.Now, and both bounds are inclusive. The 90-day
        /// window runs from midnight 90 days back to 23:59:59 today; the month and year windows run
        /// from their first day at 00:00:00 to their last second. Nothing, or any option not
        /// handled here, returns true.
        /// </summary>
        private bool ShouldGenerateAlertForPerson(SqlServerApi dbapi, SosAlertConfigurationDto config, long personId)
        {
            LogInfo($"{nameof(ShouldGenerateAlertForPerson)} - START");

            var today = Clock.Now.Date;
            var from = DateTime.MinValue;
            var to = DateTime.MaxValue;

            try
            {
                if (config.PersonSkipOption != SosAlertSkipOption.Nothing)
                {
                    if (config.PersonSkipOption == SosAlertSkipOption.IfAlreadyAlertedIn90Days)
                    {
                        // Example: a run on day 100 of a year checks from midnight of day 10 to
                        // 23:59:59 of day 100.
                        from = today.AddDays(-90);
                        to = today.AddDays(1).AddSeconds(-1);

                        LogDebug($"{nameof(ShouldGenerateAlertForPerson)} - Checking {nameof(SosAlertSkipOption.IfAlreadyAlertedIn90Days)} for person: {personId} from {from:yyyy-MM-dd HH:mm:ss} to {to:yyyy-MM-dd HH:mm:ss}.");
                    }
                    else if (config.PersonSkipOption == SosAlertSkipOption.IfAlreadyAlertedInMonth)
                    {
                        // From the first of the current month at 00:00:00 to one second before the
                        // next month starts.
                        from = new DateTime(today.Year, today.Month, 1);
                        to = from.AddMonths(1).AddSeconds(-1);

                        LogDebug($"{nameof(ShouldGenerateAlertForPerson)} - Checking {nameof(SosAlertSkipOption.IfAlreadyAlertedInMonth)} for person: {personId} from {from:yyyy-MM-dd HH:mm:ss} to {to:yyyy-MM-dd HH:mm:ss}.");
                    }
                    else if (config.PersonSkipOption == SosAlertSkipOption.IfAlreadyAlertedInYear)
                    {
                        // From January 1 at 00:00:00 to one second before the next year starts.
                        from = new DateTime(today.Year, 1, 1);
                        to = from.AddYears(1).AddSeconds(-1);

                        LogDebug($"{nameof(ShouldGenerateAlertForPerson)} - Checking {nameof(SosAlertSkipOption.IfAlreadyAlertedInYear)} for person: {personId} from {from:yyyy-MM-dd HH:mm:ss} to {to:yyyy-MM-dd HH:mm:ss}.");
                    }

                    // Both bounds keep their MinValue and MaxValue defaults only for an option not
                    // handled above. In that case no query runs and the person is not skipped.
                    if (from != DateTime.MinValue && to != DateTime.MaxValue)
                    {
                        using (var cmd = dbapi.CreateCommand(CommandType.Text, -1))
                        {
                            cmd.CommandText = @"select count(1) from [Sos].[Alert] with (nolock)
                                           where [PersonId] = @p_0
                                             and [CreatedOnUtc] >= @p_1
                                             and [CreatedOnUtc] <= @p_2
                                             and [AlertConfigurationId] = @p_3
                                             and [ForcedClosure] = 0";

                            cmd.Parameters.Add(new SqlParameter("@p_0", SqlDbType.BigInt) { Value = personId });
                            cmd.Parameters.Add(new SqlParameter("@p_1", SqlDbType.DateTime2) { Value = from });
                            cmd.Parameters.Add(new SqlParameter("@p_2", SqlDbType.DateTime2) { Value = to });
                            cmd.Parameters.Add(new SqlParameter("@p_3", SqlDbType.BigInt) { Value = config.Id });

                            // One earlier alert in the window is enough to skip the person.
                            if (dbapi.ExecuteCountStatement(cmd) > 0)
                            {
                                LogWarn($"{nameof(ShouldGenerateAlertForPerson)} - Skipping person: {personId}, already alerted.");

                                return false;
                            }
                        }
                    }
                }

                return true;
            }
            finally
            {
                LogInfo($"{nameof(ShouldGenerateAlertForPerson)} - END");
            }
        }

        /// <summary>
        /// Loads the configured workflow definition, checks that it can be started and starts an
        /// instance through the workflow service using the same dbapi, returning the instance id. A
        /// ValidationException is logged, reported through Notifications.StartWorkflowFailed and
        /// turned into a null result, so the alert is still saved with a "not started" log line.
        /// Any other exception passes to PerformDatabaseOperations, which rolls back and retries.
        /// </summary>
        private string StartWorkflow(SqlServerApi dbapi, SosAlertConfigurationDto config, SosAlert alert, StartWorkflow startWorkflow)
        {
            LogInfo($"{nameof(StartWorkflow)} - START");

            try
            {
                LogDebug($"StartWorkflowAsync - Starting workflow with definition: {config.WorkflowId}.");

                var wfInfo = _workflowService.GetDefinitionById(_tenantId, config.WorkflowId, true);

                _workflowService.EnsureDefinitionIsValidForStart(wfInfo);

                // The tenant and the run's user are passed with the request, so the instance is
                // started on behalf of the same user that created the alert.
                return _workflowService.StartWorkflow(dbapi, wfInfo, startWorkflow, _tenantId, _userId);
            }
            catch (ValidationException ex)
            {
                LogError($"{nameof(StartWorkflow)} - Workflow with definition: {config.WorkflowId} is invalid. Message: {ex.Message}");

                Notifications.StartWorkflowFailed(config, alert, ex);

                // Do nothing, will continue processing.
            }
            finally
            {
                LogInfo($"{nameof(StartWorkflow)} - END");
            }

            return null;
        }

        /// <summary>
        /// Groups the person's accumulator rows by configuration, with
        /// SosAcumulatorConfigurationEqualityComparer deciding which configurations count as the
        /// same. It builds one snapshot per group carrying the group key's id, name, business and
        /// risk level, plus one data entry per row. Groups keep the order in which their first row
        /// was read. The stored period kind is replaced by its localized label, looked up under
        /// "AcumulatorsPersonInformationService.PeriodKind." followed by the kind.
        /// </summary>
        private Collection<SosAcumulatorSnapshot> TakeAcumulatorSnapshotForPerson(SqlServerApi dbapi, long personId)
        {
            LogInfo($"{nameof(TakeAcumulatorSnapshotForPerson)} - START");

            try
            {
                var acumulatorSnaphots = new Collection<SosAcumulatorSnapshot>();
                var acumulators = GetAcumulatorsForPerson(dbapi, personId);
                var acumulatorComparer = new SosAcumulatorConfigurationEqualityComparer();

                // The group key is the configuration of the group's first row, so its fields
                // describe the whole group.
                foreach (var group in acumulators.GroupBy(x => x.AcumulatorConfiguration, acumulatorComparer))
                {
                    var acumulatorConfigSnapshot = new SosAcumulatorSnapshot
                    {
                        Id = group.Key.Id,
                        Name = group.Key.Name,
                        Business = group.Key.Business,
                        RiskLevel = group.Key.RiskLevel,
                    };

                    foreach (var item in group)
                    {
                        acumulatorConfigSnapshot.Data.Add(new SosAcumulatorSnapshotData
                        {
                            Id = item.Id,
                            PeriodKind = L("AcumulatorsPersonInformationService.PeriodKind." + item.PeriodKind),
                            StartOfPeriod = item.StartOfPeriod,
                            EndOfPeriod = item.EndOfPeriod,
                            Count = item.Count,
                            Total = item.Total,
                            Average = item.Average,
                            AnualAverage = item.AnualAverage,
                            Maximum = item.Maximum,
                            Minimum = item.Minimum,
                        });
                    }

                    acumulatorSnaphots.Add(acumulatorConfigSnapshot);
                }

                return acumulatorSnaphots;
            }
            finally
            {
                LogInfo($"{nameof(TakeAcumulatorSnapshotForPerson)} - END");
            }
        }

        /// <summary>
        /// Returns null instead of an empty snapshot, so GenerateAlert stores no serialized
        /// snapshot for a person without accumulators.
        /// </summary>
        private SosAlertSnapshot TakeSnapshot(SqlServerApi dbapi, long personId)
        {
            var snapshot = new SosAlertSnapshot();

            snapshot.PersonAcumulators = TakeAcumulatorSnapshotForPerson(dbapi, personId);

            if (snapshot.PersonAcumulators.Count > 0)
            {
                return snapshot;
            }

            return null;
        }

#region Static Part

        /// <summary>
        /// One lock object per tenant id, shared by all instances of the service. Entries are added
        /// on first use and never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<int, object> s_lockDictionary = new ConcurrentDictionary<int, object>();

#endregion
    }
}
