/*
 * Runs one capture configuration for a tenant as a background job. It imports the configured
 * plain-text files from a source directory, processes the rows of
 * [Sos].[CaptureBusinessRulesProcessControl] in two business-rule stages, and then queues
 * risk-assessment jobs per customer. ExecuteAsync runs the steps in a fixed order:
 * ProcessArguments and LoadConfiguration fill the instance fields that every later step reads,
 * ExecuteCaptureAsync imports each file in turn,
 * CheckIfShouldRunBusinessLogicProcessAndLockElements claims control rows by writing the execution
 * id into them, and ExecuteBusinessLogicProcess works through the claimed rows in parallel. Each
 * caught failure becomes a state code whose branch releases or deletes the claimed rows, records
 * the end state and notifies the user. Once the run gets past the null check on its arguments, the
 * per-execution import markers are cleared and the input files are deleted or moved to a backup
 * directory, whatever the outcome.
 */
using Abp.Configuration;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.Logging;
using Abp.MultiTenancy;
using Abp.Notifications;
using Abp.ObjectMapping;
using Abp.Timing;
using Hangfire;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.Data.Capture;
using Peltafen.Compliance.Data.Capture.Services;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.Notifications.Dto;
using Peltafen.Compliance.People;
using Peltafen.Compliance.RiskMatrix;
using Peltafen.Compliance.RiskMatrix.Parametrization;
using Peltafen.Compliance.SosModule.Alerts;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;
using Peltafen.Compliance.Storage;

namespace Peltafen.Compliance.SosModule.Capture
{
    /// <summary>
    /// Runs only on the tenant side.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class CaptureAsyncBackgroundJob : AgentAsyncBackgroundJobBase<JobArgs>, ITransientDependency
    {

        /// <summary>
        /// Used as the first part of the business-rules identifier, as the task name in the log
        /// header and in many log lines.
        /// </summary>
        public const string TaskName = "Sos.CaptureBackgroundJob";

        /// <summary>
        /// Names under which ProcessArguments looks up values in args.Args. This one is required
        /// and is used only to remove the Hangfire recurring job when the tenant cannot be
        /// resolved.
        /// </summary>
        public const string RecurringJobIdArgName = "RecurringJobId";


        /// <summary>
        /// Required argument that must parse as a long. LoadConfiguration then loads the capture
        /// configuration with this id for the current tenant.
        /// </summary>
        public const string ConfigurationIdArgName = "ConfigurationId";

        /// <summary>
        /// Required, non-blank directory that holds the input files named by each import
        /// configuration's SourceFileName.
        /// </summary>
        public const string SourceDirectoryArgName = "SourceDirectory";

        /// <summary>
        /// Optional argument. When it holds a value, input files are moved into this directory
        /// after the run instead of being deleted.
        /// </summary>
        public const string BackupDirectoryArgName = "BackupDirectory";

        /// <summary>
        /// Optional boolean text. A value that parses as true skips the import, the file existence
        /// checks and the file cleanup, but the business-rule stages still run.
        /// </summary>
        public const string SkipImportProcessArgName = "SkipImportProcess";



        /// <summary>
        /// Stores the generated error-report text files so that notifications can link to them.
        /// </summary>
        private readonly IBinaryObjectManager _binaryObjectManager;

        /// <summary>
        /// Read once per run for the tenant setting that allows operations to be removed after too
        /// many input errors.
        /// </summary>
        private readonly ISettingManager _settingManager;

        /// <summary>
        /// Maps enabled alert configuration entities to the DTOs that the alert generation stage
        /// receives.
        /// </summary>
        private readonly IObjectMapper _objectMapper;

        /// <summary>
        /// Queues one risk-assessment job per collected customer once both business-rule stages
        /// have finished.
        /// </summary>
        private readonly RiskAssessmentJobLauncher _riskAssessmentJobLauncher;




        /// <summary>
        /// Set by ProcessArguments. When true, no input file is read, checked for existence, moved
        /// or deleted.
        /// </summary>
        private bool _skipImportProcess;

        /// <summary>
        /// Read only by the too-many-errors handler of ExecuteCaptureAsync, and there only when the
        /// failing file feeds the Operacion entity.
        /// </summary>
        private bool _removeOpsIfTooManyErrorsDetected;

        /// <summary>
        /// Kept only so that a run with an unknown tenant can remove its own recurring job.
        /// </summary>
        private string _recurringJobId;



        private string _businessRulesIdentifierString;

        /// <summary>
        /// Built from TaskName and the configuration id, so it scopes the control rows that belong
        /// to one configuration.
        /// </summary>
        private GenericIdentifier _businessRulesIdentifier;

        /// <summary>
        /// Source directory taken from the job arguments. It is combined with each SourceFileName
        /// to locate an input file.
        /// </summary>
        private string _sourceDirectory;

        /// <summary>
        /// May be null or blank, and then input files are deleted instead of moved.
        /// </summary>
        private string _backupDirectory;

        /// <summary>
        /// Parsed configuration id. An id with no matching configuration passes the argument checks
        /// and fails later in LoadConfiguration.
        /// </summary>
        private long _configurationId;



        /// <summary>
        /// Null until LoadConfiguration finds the configuration. The cancellation branch reads its
        /// name with ?. so that a null configuration does not throw there.
        /// </summary>
        private SosCaptureConfiguration _config;

        /// <summary>
        /// Becomes true only when stage 1 collected workflow start failures. It selects the
        /// warnings text for the final notification.
        /// </summary>
        private bool _successWithWarning;

        /// <summary>
        /// Created only when stage 1 runs, so it stays null in runs without enabled alerts. The
        /// StartWorkflowFailed callbacks of several worker threads fill it at the same time.
        /// </summary>
        private ConcurrentBag<string> _startWorkflowFailedMessages;

        /// <summary>
        /// Entries deserialized from the configuration, each linking an entity kind to an import
        /// configuration id. They also decide whether a failing file feeds the Operacion entity.
        /// </summary>
        private SosCaptureConfigurationImportCnfg[] _captureImportConfigurations;

        /// <summary>
        /// Import configurations resolved from those entries, in the fixed entity-kind order in
        /// which ExecuteAsync imports them.
        /// </summary>
        private List<ImportConfiguration> _importConfigurations;

        /// <summary>
        /// Markers already stored for this execution id when LoadConfiguration ran. A configuration
        /// listed here is skipped by ExecuteCaptureAsync.
        /// </summary>
        private List<SosCaptureImportProcessControl> _processedImportConfigurations;


        /// <summary>
        /// Risk matrix settings deserialized from the configuration. The field is null when none
        /// are stored.
        /// </summary>
        private SosCaptureConfigurationRiskMatrixCnfg _riskEvalConfig;

        /// <summary>
        /// Loaded only for a positive matrix id. When either matrix is set, the element query adds
        /// the person type and customer columns, and matching customers are queued for a risk
        /// assessment.
        /// </summary>
        private MatrixConfiguration _pfmatrix;

        /// <summary>
        /// Plays the same role as the matrix above, for elements whose person type is
        /// JuridicaPerson.
        /// </summary>
        private MatrixConfiguration _pjmatrix;



        /// <summary>
        /// Dependencies arrive from the container. Every other field is filled by ProcessArguments
        /// and LoadConfiguration at the start of ExecuteAsync.
        /// </summary>
        public CaptureAsyncBackgroundJob(

            IBinaryObjectManager binaryObjectManager,

            ISettingManager settingManager,

            IObjectMapper objectMapper,

            RiskAssessmentJobLauncher riskAssessmentJobLauncher)
        {
            // Localization source for the L calls in this class. The LS calls name the Data or
            // Globals source explicitly.
            LocalizationSourceName = "Sos";


            _binaryObjectManager = binaryObjectManager;

            _settingManager = settingManager;

            _objectMapper = objectMapper;

            _riskAssessmentJobLauncher = riskAssessmentJobLauncher;


            // Placeholder identifier until LoadConfiguration sets the real configuration id.
            _businessRulesIdentifier = new GenericIdentifier(TaskName, "0");
            // The string form is cached because every SQL parameter and every importer call needs
            // it.
            _businessRulesIdentifierString = _businessRulesIdentifier.ToString();


            // Defaults to off, and only the tenant setting read in ExecuteAsync turns it on.
            _removeOpsIfTooManyErrorsDetected = false;
        }



        /// <summary>
        /// Claims every unclaimed control row of this identifier and tenant for this execution,
        /// then reports whether any claimed row still has a stage flag at 0. Rows freed by an
        /// earlier failed run have a null ExecutionId again, so they are claimed here too. For
        /// example, 2500 unclaimed rows take three updates of 1000, 1000 and 500, and the count
        /// runs four times before the loop ends.
        /// </summary>
        private bool CheckIfShouldRunBusinessLogicProcessAndLockElements()
        {
            TaskLogger($"{TaskName} - {nameof(CheckIfShouldRunBusinessLogicProcessAndLockElements)} - START", LogSeverity.Info);
            try
            {
                Stopwatch sw;
                // The connection comes from GetDbConnection for the current tenant and is disposed
                // when the method returns.
                using var api = new SqlServerApi(GetDbConnection(_tenant));
                using var command = api.CreateCommand(System.Data.CommandType.Text, 0);


                // This timing covers the first count and the whole claiming loop.
                sw = Stopwatch.StartNew();
                command.CommandText = "select count(1) from [Sos].[CaptureBusinessRulesProcessControl]\r\n" +
                                    "                                           where [BusinessRulesIdentifier] = @p_BusinessRulesIdentifier\r\n" +
                                    "                                             and [TenantId] = @p_TenantId\r\n" +
                                    "                                             and [ExecutionId] is null";
                // Each parameter's size is set to the length of its current string value. The same
                // pattern repeats in every control-row command below.
                command.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_BusinessRulesIdentifier", System.Data.SqlDbType.NVarChar)
                {
                    Value = _businessRulesIdentifierString,
                    Size = _businessRulesIdentifierString.Length
                });
                command.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_TenantId", System.Data.SqlDbType.Int)
                {
                    Value = _tenantId
                });
                // Logs the command at Debug level before the loop runs it.
                TaskLogger(command, $"Count elements to lock for: '{_businessRulesIdentifierString}'.", LogSeverity.Debug);

                // lock until all elements are passed to procesing
                while (api.ExecuteCountStatement(command) > 0)
                {
                    // A fresh update command is built on each pass, so parameters never accumulate
                    // across iterations.
                    using var updateCommand = api.CreateCommand(System.Data.CommandType.Text, 0);

                    // top(1000) limits how many rows one statement changes. The outer count
                    // decides whether another batch is needed.
                    updateCommand.CommandText = "update top(1000) [Sos].[CaptureBusinessRulesProcessControl] set [ExecutionId] = @p_ExecutionId\r\n" +
                                              "                                                where [BusinessRulesIdentifier] = @p_BusinessRulesIdentifier\r\n" +
                                              "                                                  and [TenantId] = @p_TenantId\r\n" +
                                              "                                                  and [ExecutionId] is null";
                    updateCommand.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_ExecutionId", System.Data.SqlDbType.NVarChar)
                    {
                        Value = _executionId,
                        Size = _executionId.Length
                    });
                    updateCommand.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_BusinessRulesIdentifier", System.Data.SqlDbType.NVarChar)
                    {
                        Value = _businessRulesIdentifierString,
                        Size = _businessRulesIdentifierString.Length
                    });
                    updateCommand.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_TenantId", System.Data.SqlDbType.Int)
                    {
                        Value = _tenantId
                    });
                    TaskLogger(updateCommand, $"Locking elements for: '{_businessRulesIdentifierString}'.", LogSeverity.Debug);

                    // Each pass writes _executionId into at most 1000 rows that still have a null
                    // ExecutionId.
                    api.ExecuteNonQuery(updateCommand);
                }

                // The claim timing is logged at Warn, the level that every [PERF] line in the
                // class uses.
                sw.Stop();
                TaskLogger($"[PERF] - {TaskName} - {nameof(CheckIfShouldRunBusinessLogicProcessAndLockElements)} - Locking took: {sw.ElapsedMilliseconds} ms.", LogSeverity.Warn);


                // check if there are elements to process
                command.Parameters.Clear();
                // Only rows claimed by this execution count here.
                command.CommandText = "select count(1) from [Sos].[CaptureBusinessRulesProcessControl]\r\n" +
                                    "                                           where [BusinessRulesIdentifier] = @p_BusinessRulesIdentifier\r\n" +
                                    "                                             and [ExecutionId] = @p_ExecutionId\r\n" +
                                    "                                             and [TenantId] = @p_TenantId\r\n" +
                                    "                                             and ([BusinessRules0] = 0 or [BusinessRules1] = 0)";
                // The parameters were cleared above, so all three are added again, this time
                // including the execution id.
                command.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_BusinessRulesIdentifier", System.Data.SqlDbType.NVarChar)
                {
                    Value = _businessRulesIdentifierString,
                    Size = _businessRulesIdentifierString.Length
                });
                command.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_ExecutionId", System.Data.SqlDbType.NVarChar)
                {
                    Value = _executionId,
                    Size = _executionId.Length
                });
                command.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_TenantId", System.Data.SqlDbType.Int)
                {
                    Value = _tenantId
                });
                // Only this execution's rows with BusinessRules0 or BusinessRules1 still at 0 are
                // counted. Rows with both flags set do not start the business stages.
                TaskLogger(command, "Counting elements to process.", LogSeverity.Debug);

                sw = Stopwatch.StartNew();
                // True when at least one such row exists. False makes ExecuteAsync skip both
                // stages and the risk launches.
                var result = api.ExecuteCountStatement(command) > 0;

                sw.Stop();
                // Counting has its own timer, restarted after the claiming loop.
                TaskLogger($"[PERF] - {TaskName} - {nameof(CheckIfShouldRunBusinessLogicProcessAndLockElements)} - Counting took: {sw.ElapsedMilliseconds} ms.", LogSeverity.Warn);

                return result;
            }
            finally
            {
                TaskLogger($"{TaskName} - {nameof(CheckIfShouldRunBusinessLogicProcessAndLockElements)} - END", LogSeverity.Info);
            }
        }


        /// <summary>
        /// Called from the finally of ExecuteAsync, so input files are moved or deleted after
        /// failed and cancelled runs as well as after successful ones. With a backup directory,
        /// each file is moved there under a timestamped name, replacing any file of the same name.
        /// Without one, each file is deleted. Every loaded import configuration's file is included,
        /// even one that was skipped as already imported or found empty.
        /// </summary>
        private void DeleteOrBackupInputFiles()
        {
            // Files are never touched when the import was skipped.
            if (_skipImportProcess)
                return;

            // The list is null when LoadConfiguration failed before building it, and then there is
            // nothing to clean up.
            if (_importConfigurations != null && _importConfigurations.Count > 0)
            {
                TaskLogger($"{nameof(DeleteOrBackupInputFiles)} - START", LogSeverity.Info);
                try
                {
                    foreach (var ic in _importConfigurations)
                    {
                        // Builds the same path the import read from, using the source directory
                        // and the configured file name.
                        var filePath = Path.Combine(_sourceDirectory, ic.SourceFileName);
                        // Each file is handled separately, so one failed move or delete does not
                        // stop the others.
                        if (_backupDirectory.IsPresent())
                        {
                            try
                            {
                                // The timestamp prefix keeps the backups of successive runs from
                                // overwriting each other.
                                var destFile = $"{Clock.Now:yyyyMMdd-HHmmss.ffffZ}-{ic.SourceFileName}";
                                File.Move(filePath, Path.Combine(_backupDirectory, destFile), true);
                            }
                            catch (Exception ex)
                            {
                                TaskLogger("Error moving file: " + filePath, ex, LogSeverity.Error);
                            }
                        }
                        else
                        {
                            try
                            {
                                // File.Delete does not throw for a file that is already gone, so
                                // only failures such as a file still in use reach the handler.
                                File.Delete(filePath);
                            }
                            catch (Exception ex)
                            {
                                TaskLogger("Error deleting file: " + filePath, ex, LogSeverity.Error);
                            }
                        }
                    }
                }
                finally
                {
                    TaskLogger($"{nameof(DeleteOrBackupInputFiles)} - END", LogSeverity.Info);
                }
            }

        }

        /// <summary>
        /// Throws a ValidationException for the first problem it finds: an invalid configuration,
        /// reported with its InvalidationReason; an origin kind other than Complete; or, when the
        /// import is not skipped, a missing source file. LoadConfiguration calls it for every
        /// configuration before any file is imported, so one missing file fails the whole run
        /// before any import starts.
        /// </summary>
        private void EnsureImportConfigurationIsValid(ImportConfiguration ic)
        {
            if (ic.IsValid)
            {
                if (ic.OriginKind != OriginKind.Complete)
                {
                    // The message takes the origin kind's name from Enum.GetName, followed by the
                    // configuration name.
                    throw new Errors.ValidationException(string.Format(L("CaptureBackgroundJob.Val.InvalidOriginKind"), Enum.GetName(ic.OriginKind), ic.Name));
                }
                if (!_skipImportProcess)
                {
                    // A skipped run never reads files, so only an importing run requires each file
                    // to exist.
                    if (!File.Exists(Path.Combine(_sourceDirectory, ic.SourceFileName)))
                    {
                        throw new Errors.ValidationException(L("CaptureBackgroundJob.Val.FileNotFound", ic.SourceFileName));
                    }
                }
            }
            else
            {
                throw new Errors.ValidationException(string.Format(L("CaptureBackgroundJob.Val.InvalidImportConfiguration"), ic.Name, ic.InvalidationReason));
            }
        }

        /// <summary>
        /// This is a lazy iterator.
        /// </summary>
        private IEnumerable<SosCaptureBusinessRulesProcessControl> EnumerateElementsForBusinessRules(string businessRulesField)
        {
            // The SQL runs only when the caller starts enumerating, and the connection stays open
            // until enumeration ends or the enumerator is disposed. Parallel.ForEach pulls rows
            // from this single reader under its own lock, so rows are read one at a time while
            // elements are processed in parallel.
            System.Data.IDataReader reader;
            SosCaptureBusinessRulesProcessControl element;

            StringBuilder sql;


            // The connection and command belong to the iterator. Disposing the enumerator, as
            // Parallel.ForEach does when it completes or fails, runs the finally and the using
            // blocks.
            using (var connection = GetDbConnection(_tenant))
            using (var command = connection.CreateCommand())
            {
                try
                {
                    sql = new StringBuilder(1020);
                    sql.Append("select a.[Id]");
                    sql.Append("     , a.[TenantId]");
                    sql.Append("     , a.[CreationTime]");
                    sql.Append("     , a.[OperationId]");
                    sql.Append("     , a.[BusinessRulesIdentifier]");
                    sql.Append("     , a.[BusinessRules0]");
                    sql.Append("     , a.[BusinessRules1]");
                    sql.Append("     , a.[PersonId]");
                    sql.Append("     , a.[EmpresaPersonaId]");
                    sql.Append("     , a.[SucursalPersonaId]");
                    sql.Append("     , a.[EmpresaOperacionId]");
                    sql.Append("     , a.[SucursalOperacionId]");
                    // The reader below reads by ordinal, so columns 0 to 12 keep this order.
                    // PersonType and CustomerId follow as columns 13 and 14 only when a matrix is
                    // set.
                    sql.Append("     , a.[ExecutionId]");
                    // Person type and customer id are selected only when a matrix is configured.
                    if (_pfmatrix != null || _pjmatrix != null)
                    {
                        sql.Append("     , b.[PersonType]");
                        sql.Append("     , c.[Id] as [CustomerId]");
                    }
                    // nolock reads rows without waiting on other writers' locks.
                    sql.Append("  from [Sos].[CaptureBusinessRulesProcessControl] a with (nolock)");
                    if (_pfmatrix != null || _pjmatrix != null)
                    {
                        // The left joins keep control rows that have no person or customer. For
                        // those rows CustomerId reads as null, so no risk launch is queued.
                        sql.Append(" left join [People].[Person] b on b.[Id] = a.[PersonId]");
                        sql.Append(" left join [People].[Customer] c on c.[PersonId] = a.[PersonId]");
                    }
                    // Only rows claimed by this execution are returned, so rows claimed by another
                    // execution are not processed here.
                    sql.Append(" where a.[BusinessRulesIdentifier] = @p_BusinessRulesIdentifier");
                    sql.Append("   and a.[ExecutionId] = @p_ExecutionId");
                    sql.Append("   and a.[TenantId] = @p_TenantId");
                    // The field name is placed directly in the SQL.
                    sql.Append($"   and a.[{businessRulesField}] = 0");

                    command.CommandType = System.Data.CommandType.Text;
                    command.CommandText = sql.ToString();
                    command.Parameters.Add(new SqlParameter("@p_BusinessRulesIdentifier", System.Data.SqlDbType.NVarChar)
                    {
                        Value = _businessRulesIdentifierString,
                        Size = _businessRulesIdentifierString.Length
                    });
                    command.Parameters.Add(new SqlParameter("@p_ExecutionId", System.Data.SqlDbType.NVarChar)
                    {
                        Value = _executionId,
                        Size = _executionId.Length
                    });
                    command.Parameters.Add(new SqlParameter("@p_TenantId", System.Data.SqlDbType.Int)
                    {
                        Value = _tenantId
                    });

                    // The connection opens only here, when the first MoveNext call reaches this
                    // point of the iterator.
                    connection.Open();
                    command.Connection = connection;

                    using (reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            element = new SosCaptureBusinessRulesProcessControl();
                            // Columns 0 to 7 are read without null checks, so they are expected to
                            // be non-null. Columns 8 to 12 turn a database null into a C# null.
                            element.Id = reader.GetString(0);
                            element.TenantId = reader.GetInt32(1);
                            element.CreationTime = reader.GetDateTime(2);
                            element.OperationId = reader.GetString(3);
                            element.BusinessRulesIdentifier = reader.GetString(4);
                            element.BusinessRules0 = reader.GetBoolean(5);
                            element.BusinessRules1 = reader.GetBoolean(6);
                            element.PersonId = reader.GetInt64(7);
                            element.EmpresaPersonaId = reader.IsDBNull(8) ? null : reader.GetInt32(8);
                            element.SucursalPersonaId = reader.IsDBNull(9) ? null : reader.GetInt32(9);
                            element.EmpresaOperacionId = reader.IsDBNull(10) ? null : reader.GetInt32(10);
                            element.SucursalOperacionId = reader.IsDBNull(11) ? null : reader.GetInt32(11);
                            element.ExecutionId = reader.IsDBNull(12) ? null : reader.GetString(12);

                            if (_pfmatrix != null || _pjmatrix != null)
                            {
                                // A null person type maps to 0, which matches neither FisicaPerson
                                // nor JuridicaPerson, so no launch is queued.
                                element.PersonType = reader.IsDBNull(13) ? PersonType.Unknown : (PersonType)reader.GetByte(13);
                                element.CustomerId = reader.IsDBNull(14) ? null : reader.GetInt64(14);
                            }

                            // Each yielded element is a new object, so parallel workers never
                            // share an element instance.
                            yield return element;
                        }
                    }

                    // The command is detached from the connection after the reader closes. The
                    // connection itself is closed in the finally.
                    command.Connection = null;
                }
                finally
                {
                    // Runs when enumeration finishes or when the enumerator is disposed early, for
                    // example after a parallel worker throws.
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Runs one job execution from start to end. The try block only records the first exception
        /// and a state code. The switch after it does the matching cleanup, end-state update and
        /// notification, and the outer finally clears the import markers and the input files.
        /// </summary>
        public override async Task ExecuteAsync(JobArgs args)
        {
            // Filled by the catch blocks below and read by the switch that follows them.
            Exception exoriginal = null;
            // 0 means no exception. Values 1 to 7 each stand for one caught exception type, in
            // catch order.
            int state = 0;

            if (args == null)
            {
                // Thrown before the try, so a null argument gets no status update, no notification
                // and no finally cleanup.
                throw new ArgumentNullException(nameof(args));
            }

            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                try
                {
                    // Must run first, because it sets the tenant, execution id and user that every
                    // StatusService call and notification uses.
                    ProcessArguments(args);

                    // The status becomes Executing only after the arguments are valid. A failure
                    // in ProcessArguments never reaches this call.
                    await StatusService.SetExecutionExecutingAsync(_tenantId, _executionId);

                    //Verify that the user parameters exist
                    await LoadConfiguration();

                    // Cancellation is checked before the import, after it and inside each element,
                    // but not while one file is being imported.
                    if (await StatusService.IsCancellationRequestedAsync(_tenantId, _executionId))
                    {
                        throw new OperationCanceledException();
                    }

                    // Reset before any stage runs, so only workflow failures found in this run can
                    // turn it on.
                    _successWithWarning = false;
                    if (_skipImportProcess)
                    {
                        // A skipped import still goes on to claim and process control rows, so a
                        // run can rework rows without new files.
                        TaskLogger("Capture process skipped.", LogSeverity.Info);
                    }
                    else
                    {
                        // An unparsable setting leaves the default off.
                        if (bool.TryParse((await _settingManager.GetSettingValueForTenantAsync("Sos.Remove.Ops.If.Too.Many.Errors.Detected", _tenantId)) ?? "false", out var rb))
                            _removeOpsIfTooManyErrorsDetected = rb;

                        var captueStopwatch = Stopwatch.StartNew();


                        // Files are imported one at a time in the entity-kind order set by
                        // LoadConfiguration. The first file that throws stops the loop, so later
                        // files are not imported in that run.
                        foreach (var ic in _importConfigurations)
                        {
                            //Call "Capture" to perform the process
                            await ExecuteCaptureAsync(ic);
                        }

                        captueStopwatch.Stop();
                        TaskLogger($"[PERF] - {TaskName} - {nameof(ExecuteAsync)} - Capture took: {captueStopwatch.ElapsedMilliseconds} ms.", LogSeverity.Warn);
                    }

                    // A cancellation requested during the import is noticed here, before any row
                    // is claimed.
                    if (await StatusService.IsCancellationRequestedAsync(_tenantId, _executionId))
                    {
                        throw new OperationCanceledException();
                    }




                    // Runs even when the import was skipped, so rows left unclaimed or released by
                    // an earlier run are picked up by this execution.
                    if (CheckIfShouldRunBusinessLogicProcessAndLockElements())
                    {
                        // Runs synchronously. Its exceptions, including cancellations from its
                        // parallel loops, reach the catch blocks below.
                        ExecuteBusinessLogicProcess();
                        // Workflow start failures do not fail the job.
                        if (_startWorkflowFailedMessages != null && _startWorkflowFailedMessages.IsEmpty == false)
                        {
                            _successWithWarning = true;
                            // The report lists every collected message, and the final notification
                            // below then uses the warnings text.
                            await GenerateErrorReportFileAndSendNotificationAsync("CaptureBackgroundJob.Msg.Warnings.StartWorkflowFailed", _startWorkflowFailedMessages);
                        }
                    }





                    //End execution state
                    await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Completed);


                    //Post a notification indicating that the process completed successfully
                    if (_successWithWarning)
                    {
                        // Both branches notify with Success severity. Only the localized message
                        // differs, and it carries the configuration name.
                        await DispatchNotificationAsync(_tenant, new WorkerNotificationData()
                        {
                            NotificationName = "Notification.BackgroundJob",
                            Message = L("CaptureBackgroundJob.Msg.Warnings", _config.Name),
                            TenantId = _tenantId,
                            UserIds = new long[] { _userIdentifier.UserId },
                            Severity = NotificationSeverity.Success
                        });
                    }
                    else
                    {
                        await DispatchNotificationAsync(_tenant, new WorkerNotificationData()
                        {
                            NotificationName = "Notification.BackgroundJob",
                            Message = L("CaptureBackgroundJob.Msg.Success", _config.Name),
                            TenantId = _tenantId,
                            UserIds = new long[] { _userIdentifier.UserId },
                            Severity = NotificationSeverity.Success
                        });
                    }
                }
                catch (TooManyValidationErrorsException texv)
                {
                    // Catch order decides the state: the specific types are tested first and the
                    // general Exception last. An ArgumentNullException from any call also lands in
                    // the ArgumentException branch.
                    exoriginal = texv;
                    state = 1;
                }
                catch (ConfigurationException esex)
                {
                    exoriginal = esex;
                    state = 2;
                }
                catch (Errors.ValidationException esex)
                {
                    exoriginal = esex;
                    state = 3;
                }
                catch (Errors.PeltafenComplianceException esex)
                {
                    exoriginal = esex;
                    state = 4;
                }
                catch (OperationCanceledException ocex)
                {
                    exoriginal = ocex;
                    state = 5;
                }
                catch (ArgumentException aex)
                {
                    exoriginal = aex;
                    state = 6;
                }
                catch (Exception ex)
                {
                    exoriginal = ex;
                    state = 7;
                }

                // The state code maps each caught exception type to its cleanup.
                switch (state)
                {
                    case 1:
                        // Too many input errors: any rows claimed by this execution are released
                        // and the run is marked Failed. No notification is sent here, because
                        // ExecuteCaptureAsync has already sent the error report.
                        var tooManyValidationErrorsException = (TooManyValidationErrorsException)exoriginal;
                        ReleaseBusinessRulesLockedElements();
                        TaskLogger($"{TaskName} failed with {nameof(TooManyValidationErrorsException)}", tooManyValidationErrorsException, LogSeverity.Error);

                        await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, tooManyValidationErrorsException.Message);

                        break;
                    case 2:
                        // Configuration and validation failures release the claimed rows, mark the
                        // run Failed and send the exception message to the user as an Error
                        // notification.
                        var cfgex = (ConfigurationException)exoriginal;
                        ReleaseBusinessRulesLockedElements();
                        TaskLogger($"{TaskName} failed with {nameof(ConfigurationException)}", cfgex, LogSeverity.Error);

                        await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, cfgex.Message);

                        await DispatchNotificationAsync(_tenant, new WorkerNotificationData()
                        {
                            NotificationName = "Notification.BackgroundJob",
                            Message = cfgex.Message,
                            TenantId = _tenantId,
                            UserIds = new long[] { _userIdentifier.UserId },
                            Severity = NotificationSeverity.Error
                        });

                        break;

                    case 3:
                        var valex = (Errors.ValidationException)exoriginal;
                        ReleaseBusinessRulesLockedElements();
                        TaskLogger($"{TaskName} failed with {nameof(Errors.ValidationException)}", valex, LogSeverity.Error);

                        await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, valex.Message);

                        await DispatchNotificationAsync(_tenant, new WorkerNotificationData()
                        {
                            NotificationName = "Notification.BackgroundJob",
                            Message = valex.Message,
                            TenantId = _tenantId,
                            UserIds = new long[] { _userIdentifier.UserId },
                            Severity = NotificationSeverity.Error
                        });

                        break;

                    case 4:
                        // Other domain exceptions take the same path as validation failures.
                        var wsex = (Errors.PeltafenComplianceException)exoriginal;
                        ReleaseBusinessRulesLockedElements();
                        TaskLogger($"{TaskName} failed with {nameof(PeltafenComplianceException)}", wsex, LogSeverity.Error);

                        await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, wsex.Message);

                        await DispatchNotificationAsync(_tenant, new WorkerNotificationData()
                        {
                            NotificationName = "Notification.BackgroundJob",
                            Message = wsex.Message,
                            TenantId = _tenantId,
                            UserIds = new long[] { _userIdentifier.UserId },
                            Severity = NotificationSeverity.Error
                        });

                        break;

                    case 5:
                        // A cancellation deletes the claimed control rows instead of releasing
                        // them back to null.
                        RemoveBusinessRulesLockedElements();
                        TaskLogger($"{TaskName} cancelled", LogSeverity.Warn);

                        // Cancelled is recorded as its own end state, and the user gets a Warn
                        // notification rather than an Error.
                        await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Cancelled);

                        var cancelledMessage = string.Format(L("CaptureBackgroundJob.TaskCancelled"), _config?.Name);
                        await DispatchNotificationAsync(_tenant, new WorkerNotificationData()
                        {
                            NotificationName = "Notification.BackgroundJob",
                            Message = cancelledMessage,
                            TenantId = _tenantId,
                            UserIds = new long[] { _userIdentifier.UserId },
                            Severity = NotificationSeverity.Warn
                        });

                        break;
                    // ArgumentException mostly comes from ProcessArguments, where _tenant may
                    // still be unset, so the claimed rows are not released here.
                    case 6:
                        var aex = (ArgumentException)exoriginal;
                        TaskLogger($"{TaskName} failed with {nameof(ArgumentException)}", aex, LogSeverity.Error);
                        try
                        {
                            // When the arguments were incomplete, the execution id may be unset,
                            // so recording the end state is wrapped and a failure is only logged.
                            await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, aex.Message);
                        }
                        catch (Exception ex)
                        {
                            TaskLogger($"{TaskName} failed to register state", ex, LogSeverity.Error);
                        }

                        // A generic message from the Globals source is sent instead of the
                        // exception text.
                        var failuremessage = LS("Globals", "Msg.BackgroundJobFailedWithArgumentException");
                        await DispatchNotificationAsync(_tenant, new WorkerNotificationData()
                        {
                            NotificationName = "Notification.BackgroundJob",
                            Message = failuremessage,
                            TenantId = _tenantId,
                            UserIds = new long[] { _userIdentifier.UserId },
                            Severity = NotificationSeverity.Error
                        });

                        break;

                    // Registering the end state is wrapped so that a storage failure does not stop
                    // the Fatal notification.
                    case 7:
                        var original = exoriginal;
                        // Unexpected errors also release the claimed rows.
                        // ReleaseBusinessRulesLockedElements logs and swallows its own failures,
                        // so recording the end state and notifying still follow.
                        ReleaseBusinessRulesLockedElements();
                        TaskLogger($"{TaskName} failed", original, LogSeverity.Error);
                        try
                        {
                            await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, original.Message);
                        }
                        catch (Exception ex)
                        {
                            TaskLogger($"{TaskName} failed to register state", ex, LogSeverity.Error);
                        }

                        // The user gets a generic failure text with Fatal severity. The exception
                        // details go only to the log.
                        await DispatchNotificationAsync(_tenant, new WorkerNotificationData()
                        {
                            NotificationName = "Notification.BackgroundJob",
                            Message = L("CaptureBackgroundJob.Msg.Failed"),
                            TenantId = _tenantId,
                            UserIds = new long[] { _userIdentifier.UserId },
                            Severity = NotificationSeverity.Fatal
                        });

                        break;
                }
            }
            finally
            {
                // Runs on every outcome.
                RemoveProcessedImportConfigurations();
                // Runs after the markers are cleared. When the import was skipped it returns
                // without touching any file.
                DeleteOrBackupInputFiles();

                sw.Stop();
                // The elapsed parts are printed without padding, so 3 minutes, 5 seconds and 42 ms
                // appear as 0.0:3:5.42.
                TaskLogger($"Process completed: {sw.Elapsed.Days}.{sw.Elapsed.Hours}:{sw.Elapsed.Minutes}:{sw.Elapsed.Seconds}.{sw.Elapsed.Milliseconds}", LogSeverity.Info);
            }
        }

        /// <summary>
        /// Runs the two business-rule stages over the rows claimed by this execution and then
        /// queues risk assessments. Stage 0 handles rows whose BusinessRules0 is 0, each in its own
        /// transaction. Stage 1 runs only when enabled alerts exist and evaluates every alert for
        /// rows whose BusinessRules1 is 0. An element failure ends its stage and leaves the method
        /// as the first inner exception, and risk launches happen only after both stages finish.
        /// </summary>
        private void ExecuteBusinessLogicProcess()
        {
            TaskLogger($"{TaskName} - ExecuteBusinessLogicProcessAsync - START", LogSeverity.Info);
            try
            {
                // Alerts are loaded before stage 0, so an unknown alert id fails the run before
                // any element is processed.
                var alerts = LoadAlertConfigurations();
                // Passed to stage 0 together with the serialized alert configuration.
                var hasAlerts = alerts.Count > 0;



                // Keyed by customer id and shared by all workers of both stages, so each customer
                // gets at most one launch per run.
                var riskEvalLaunchInfo = new ConcurrentDictionary<long, RiskEvalLaunchInfo>();

                // The limit is ProcessorCount times 1.5, rounded up: 8 processors give 12, 3 give
                // 5 and 1 gives 2.
                var options = new ParallelOptions
                {
                    MaxDegreeOfParallelism = Convert.ToInt32(Math.Ceiling(Environment.ProcessorCount * 0.75 * 2.0))
                };
                TaskLogger($"Business processes execution with {nameof(ParallelOptions.MaxDegreeOfParallelism)}: {options.MaxDegreeOfParallelism}", LogSeverity.Warn);



                // One business process instance is kept per worker thread because instances are
                // shared across the elements that thread handles.
                var bp0tl = new ThreadLocal<ISosOperacionBusinessProcess0>(() => SosOperacionBusinessProcess0Factory.Resolve(_config.Business, _tenantId, _userIdentifier.UserId, _executionId), true);

                // The finally of this try releases every per-thread business process instance,
                // even when stage 0 fails.
                try
                {
                    //******************************************************
                    //* Procesamiento de reglas de negocio, etapa "NUEVOS" *
                    //******************************************************
                    var elements = EnumerateElementsForBusinessRules("BusinessRules0");
                    // This timing covers the enumeration and every element of stage 0.
                    var bp0sw = Stopwatch.StartNew();
                    try
                    {
                        // Each element gets its own connection and transaction.
                        Parallel.ForEach(elements, options, element =>
                        {
                            // Cancellation is polled once per element.
                            if (StatusService.IsCancellationRequested(_tenantId, _executionId))
                            {
                                // Inside Parallel.ForEach this exception arrives wrapped in an
                                // AggregateException. The catch below unwraps it, so ExecuteAsync
                                // sees a cancellation.
                                throw new OperationCanceledException();
                            }

                            // Each element opens its own connection, so the transaction below
                            // covers only this element.
                            using var dbapi = new SqlServerApi(GetDbConnection(_tenant));

                            var sw = Stopwatch.StartNew();
                            try
                            {
                                dbapi.OpenConnection();
                                // The timer restarts after the connection opens, so the
                                // per-element timing measures only the transaction work.
                                sw = Stopwatch.StartNew();
                                try
                                {
                                    dbapi.BeginTransaction();
                                    // The business process works on this element inside the open
                                    // transaction. Committing per element keeps each element's
                                    // result independent of the others.
                                    bp0tl.Value.ExecuteBusinessRulesForNewOperation(dbapi, element, _config.SerializedAlertConfigurations, hasAlerts);
                                    dbapi.CommitTransaction();
                                }
                                catch (Exception ex)
                                {
                                    // The element's changes are rolled back and the exception is
                                    // rethrown, which stops the parallel loop from starting new
                                    // elements.
                                    dbapi.RollbackTransaction();

                                    TaskLogger($"BusinessProcess0 failed for op: {element.OperationId}", ex, LogSeverity.Error);
                                    throw;
                                }
                                finally
                                {
                                    sw.Stop();
                                    // Only elements taking 10 ms or more are logged, so that fast
                                    // elements do not flood the log.
                                    if (sw.ElapsedMilliseconds > 9)
                                    {
                                        TaskLogger($"[PERF] BusinessProc0 for op: {element.OperationId} took: {sw.ElapsedMilliseconds} ms", LogSeverity.Warn);
                                    }
                                }
                            }
                            finally
                            {
                                dbapi.CloseConnection();
                            }

                            // A customer qualifies for the matrix of its person type only when
                            // CustomerId is above 0. A null CustomerId makes the comparison false,
                            // so rows without a customer are skipped.
                            if (_pfmatrix != null)
                            {
                                // TryAdd keeps the first entry per customer.
                                if (element.CustomerId > 0 && element.PersonType == PersonType.FisicaPerson)
                                {
                                    riskEvalLaunchInfo.TryAdd(element.CustomerId.Value, new RiskEvalLaunchInfo(element.CustomerId.Value, _pfmatrix.Id, _riskEvalConfig.PersonTypePersonaFisicaNotRegisterIfEqualsToLast));
                                }
                            }
                            if (_pjmatrix != null)
                            {
                                if (element.CustomerId > 0 && element.PersonType == PersonType.JuridicaPerson)
                                {
                                    riskEvalLaunchInfo.TryAdd(element.CustomerId.Value, new RiskEvalLaunchInfo(element.CustomerId.Value, _pjmatrix.Id, _riskEvalConfig.PersonTypePersonaJuridicaNotRegisterIfEqualsToLast));
                                }
                            }

                        });
                    }
                    catch (AggregateException aex)
                    {
                        // Only the first inner exception is rethrown, so ExecuteAsync can map it
                        // to a state.
                        throw aex.InnerException;
                    }
                    finally
                    {
                        bp0sw.Stop();
                        TaskLogger($"[PERF] - {TaskName} - {nameof(ExecuteBusinessLogicProcess)} - BusinessProce0 took: {bp0sw.ElapsedMilliseconds} ms.", LogSeverity.Warn);
                    }

                }
                finally
                {
                    // ThreadLocal was created with value tracking, so Values returns the instance
                    // of every thread that ran an element, and each one is released through the
                    // container.
                    if (bp0tl != null && bp0tl.Value != null)
                    {
                        foreach (var o in bp0tl.Values)
                        {
                            IocManager.Instance.Release(o);
                        }
                    }
                }


                // Stage 1 runs only when at least one enabled alert configuration exists.
                if (alerts.Count > 0)
                {
                    // The bag collects messages from all parallel workers.
                    _startWorkflowFailedMessages = new ConcurrentBag<string>();

                    //************************************************
                    //* Procesamiento de reglas de negocio, etapa "1" *
                    //************************************************
                    var bp1tl = new ThreadLocal<AlertGenerationService>(() => IocManager.Instance.Resolve<AlertGenerationService>(new { tenantId = _tenantId, senderUserId = _userIdentifier.UserId, executionId = _executionId }), true);
                    // Each worker thread gets one alert generation service, resolved with tenant,
                    // sender user and execution id as named constructor arguments.
                    try
                    {
                        // A fresh query selects the claimed rows whose BusinessRules1 is 0,
                        // whatever stage 0 did with them.
                        var elements = EnumerateElementsForBusinessRules("BusinessRules1");
                        var bp1sw = Stopwatch.StartNew();
                        try
                        {
                            Parallel.ForEach(elements, options, element =>
                            {
                                if (StatusService.IsCancellationRequested(_tenantId, _executionId))
                                {
                                    throw new OperationCanceledException();
                                }

                                // Stage 1 uses a plain connection without a transaction, inside a
                                // unit of work set to the tenant id.
                                using var dbapi = new SqlServerApi(GetDbConnection(_tenant));
                                using (UnitOfWorkManager.Begin())
                                {
                                    using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                                    {
                                        // The callbacks are reassigned for each element because
                                        // the service instance is shared per thread.
                                        bp1tl.Value.Notifications.AlertGenerationProcessCompleted = () =>
                                        {
                                            // The stage 1 flag is set and the control row deleted
                                            // only through this completion callback.
                                            RemoveProcessControlRecordAndSetOperationBusinessRules1(dbapi, SosModuleExtensions.GetOperationEntityType(_config), element);
                                        };
                                        // Workflow start failures are collected as warnings rather
                                        // than failing the job.
                                        bp1tl.Value.Notifications.StartWorkflowFailed = (config, alert, valex) =>
                                        {
                                            // The failure text is the exception message, followed
                                            // by each error as its 1-based number, ")" and its
                                            // message. With message M and errors A and B it reads
                                            // M1) A2) B.
                                            var sb = new StringBuilder(valex.Message);
                                            if (valex.Errors.Count > 0)
                                            {
                                                for (int e = 0; e < valex.Errors.Count; e++)
                                                {
                                                    sb.Append($"{e + 1}) {valex.Errors[e].Message}");
                                                }
                                            }
                                            // ConcurrentBag accepts adds from every worker thread
                                            // without extra locking.
                                            _startWorkflowFailedMessages.Add(L("CaptureBackgroundJob.Msg.StartWorkflowFailed", alert.AlertNo, config.Name, sb.ToString()));
                                        };



                                        var sw = Stopwatch.StartNew();
                                        try
                                        {
                                            dbapi.OpenConnection();
                                            sw = Stopwatch.StartNew();
                                            try
                                            {
                                                // A failing alert ends this element and, through the
                                                // rethrow, the whole stage. Alerts after it are not
                                                // evaluated for this element.
                                                for (int i = 0; i < alerts.Count; i++)
                                                {
                                                    // Every enabled alert is evaluated against the same
                                                    // element in configuration order, on one open
                                                    // connection.
                                                    bp1tl.Value.ExecuteAlertGenerationProcess(dbapi, alerts[i], element.PersonId, element.EmpresaPersonaId, element.SucursalPersonaId, element.EmpresaOperacionId, element.SucursalOperacionId);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                TaskLogger($"BusinessProcess1 failed for op: {element.OperationId}", ex, LogSeverity.Error);
                                                throw;
                                            }
                                            finally
                                            {
                                                sw.Stop();
                                                if (sw.ElapsedMilliseconds > 9)
                                                {
                                                    TaskLogger($"[PERF] BusinessProc1 for op: {element.OperationId} took: {sw.ElapsedMilliseconds} ms", LogSeverity.Warn);
                                                }
                                            }
                                        }
                                        finally
                                        {
                                            dbapi.CloseConnection();
                                        }

                                        // The same per-customer deduplication as stage 0 applies
                                        // here.
                                        if (_pfmatrix != null)
                                        {
                                            if (element.CustomerId > 0 && element.PersonType == PersonType.FisicaPerson)
                                            {
                                                riskEvalLaunchInfo.TryAdd(element.CustomerId.Value, new RiskEvalLaunchInfo(element.CustomerId.Value, _pfmatrix.Id, _riskEvalConfig.PersonTypePersonaFisicaNotRegisterIfEqualsToLast));
                                            }
                                        }
                                        if (_pjmatrix != null)
                                        {
                                            if (element.CustomerId > 0 && element.PersonType == PersonType.JuridicaPerson)
                                            {
                                                riskEvalLaunchInfo.TryAdd(element.CustomerId.Value, new RiskEvalLaunchInfo(element.CustomerId.Value, _pjmatrix.Id, _riskEvalConfig.PersonTypePersonaJuridicaNotRegisterIfEqualsToLast));
                                            }
                                        }

                                    }
                                }
                            });
                        }
                        catch (AggregateException aex)
                        {
                            // As in stage 0, only the first inner exception leaves the stage.
                            throw aex.InnerException;
                        }
                        finally
                        {
                            bp1sw.Stop();
                            TaskLogger($"[PERF] - {TaskName} - {nameof(ExecuteBusinessLogicProcess)} - BusinessProce1 took: {bp1sw.ElapsedMilliseconds} ms.", LogSeverity.Warn);
                        }
                    }
                    finally
                    {
                        // Every per-thread alert generation service is released, including after a
                        // failure.
                        if (bp1tl != null && bp1tl.Value != null)
                        {
                            foreach (var o in bp1tl.Values)
                            {
                                IocManager.Instance.Release(o);
                            }
                        }
                    }
                }






                // Launches run only after both stages complete.
                foreach (var w in riskEvalLaunchInfo)
                {
                    // Cancellation is checked before each launch. Launches already queued stay
                    // queued.
                    if (StatusService.IsCancellationRequested(_tenantId, _executionId))
                    {
                        throw new OperationCanceledException();
                    }

                    // Each launch uses the loaded tenant's id together with the matrix, customer
                    // and flag collected during the stages.
                    _riskAssessmentJobLauncher.LaunchEntityBackgroundJob(_tenant.Id, _userIdentifier.UserId, w.Value.MatrixId, w.Value.EntityId, w.Value.NotRegisterIfEqualsToLast, false);
                }
            }
            finally
            {
                TaskLogger("ExecuteBusinessLogicProcessAsync - END", LogSeverity.Info);
            }
        }

        /// <summary>
        /// Imports one file for one import configuration. It skips configurations already marked as
        /// imported for this execution and empty files, picks the fixed-length or separator
        /// importer from the validated configuration, and marks the configuration as imported only
        /// when no error list comes back. On too many input errors it may remove this execution's
        /// operations, sends an error report and rethrows.
        /// </summary>
        private async Task ExecuteCaptureAsync(ImportConfiguration ic)
        {
            List<InputFileException> tooManyValidationErrorsExceptionList = null;

            // The start line names the file, repository and configuration, and the next line logs
            // the serialized configuration.
            TaskLogger($"{nameof(ExecuteCaptureAsync)} - START - Capture '{ic.SourceFileName}' into '{ic.RepositoryName}' using '{ic.Name}'.", LogSeverity.Info);
            TaskLogger($"{nameof(ExecuteCaptureAsync)} - Configuration: {ic.SerializedImportConfiguration}.", LogSeverity.Info);

            try
            {
                // Import configurations already recorded for this execution id are skipped.
                if (_processedImportConfigurations != null && _processedImportConfigurations.Any(x => x.ImportConfigurationId == ic.Id))
                {
                    // The return skips marking, file reading and the error report for this
                    // configuration.
                    TaskLogger($"{nameof(ExecuteCaptureAsync)} - Skipping '{ic.Name}', already imported", LogSeverity.Warn);
                    return;
                }


                var filePath = Path.Combine(_sourceDirectory, ic.SourceFileName);
                // The whole file is buffered in memory before import.
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                using (var fileContent = new MemoryStream())
                {
                    stream.CopyTo(fileContent);
                    // The position is reset so that the importer reads from the first byte.
                    fileContent.Position = 0;

                    // An empty file is treated as nothing to import.
                    if (fileContent.Length == 0)
                    {
                        // An empty file returns before the marking step, so it is not marked as
                        // imported.
                        TaskLogger($"{nameof(ExecuteCaptureAsync)} - Operation cancelled due to no input data", LogSeverity.Warn);
                        return;
                    }

                    // The loader validates the configuration and its repository, and it outputs
                    // the plain-text configuration, the repository and its columns for the
                    // importer.
                    var ls = new ImportConfigurationLoaderService(LocalizationManager, UnitOfWorkManager, _tenantId, _userIdentifier);
                    // A format other than fixed length or separators imports nothing but is still
                    // registered as processed.
                    if (ls.LoadAndValidatePlainTextImportConfigurationAndRepository(ic, out var pic, out var repo, out var repcols))
                    {
                        if (pic.Format == PlainTextFormat.FixedLength)
                        {
                            // The importer is resolved with named constructor arguments. It
                            // receives the same identifier string that the control-row queries
                            // filter on, plus the execution id.
                            var importer = (ImportPlainTextFileOfFixedLengthService)IocManager.Instance.Resolve(typeof(ImportPlainTextFileOfFixedLengthService), new { config = pic, repo = repo, repocols = repcols, tenantId = _tenantId, userId = _userIdentifier.UserId, executionId = _executionId, identifier = _businessRulesIdentifier.ToString() });
                            // Cancellation is checked once, between resolving the importer and
                            // running the import.
                            if (await StatusService.IsCancellationRequestedAsync(_tenantId, _executionId))
                            {
                                throw new OperationCanceledException();
                            }

                            try
                            {
                                // The returned list is checked below. A null or empty list means
                                // the file was accepted.
                                tooManyValidationErrorsExceptionList = importer.ImportPlainTextFileOfFixedLength(ic.SourceFileName, filePath, fileContent);
                            }
                            finally
                            {
                                IocManager.Instance.Release(importer);
                            }
                        }
                        else if (pic.Format == PlainTextFormat.Separators)
                        {
                            // The separator importer gets the same named arguments as the
                            // fixed-length one.
                            var importer = (ImportPlainTextFileWithSeparatorsService)IocManager.Instance.Resolve(typeof(ImportPlainTextFileWithSeparatorsService), new { config = pic, repo = repo, repocols = repcols, tenantId = _tenantId, userId = _userIdentifier.UserId, executionId = _executionId, identifier = _businessRulesIdentifier.ToString() });
                            if (await StatusService.IsCancellationRequestedAsync(_tenantId, _executionId))
                            {
                                throw new OperationCanceledException();
                            }

                            try
                            {
                                tooManyValidationErrorsExceptionList = importer.ImportPlainTextFileWithSeparators(ic.SourceFileName, filePath, fileContent);
                            }
                            finally
                            {
                                IocManager.Instance.Release(importer);
                            }
                        }

                        // A non-empty list means the importer gave up on the file.
                        if (tooManyValidationErrorsExceptionList != null && tooManyValidationErrorsExceptionList.Count > 0)
                        {
                            // The message from the Data source names the file, and the error list
                            // travels inside the exception to the report.
                            throw new TooManyValidationErrorsException(string.Format(LS("Data", "Data.Capture.InputFile.Val.TooManyErrors"), ic.SourceFileName), tooManyValidationErrorsExceptionList);
                        }
                    }
                    else
                    {
                        TaskLogger($"{nameof(ExecuteCaptureAsync)} - Import configuration invalidated", LogSeverity.Warn);
                        // A configuration rejected by the loader raises a ConfigurationException,
                        // which ExecuteAsync handles as state 2.
                        throw new ConfigurationException(string.Format(LS("Data", "Data.Capture.ImportConfigurationInvalidated"), ic.Name));
                    }
                }

                // Registration happens only after a successful import, so a failed file is retried
                // on a rerun.
                RegisterProcessedImportConfiguration(ic);
            }
            catch (TooManyValidationErrorsException tooManyValidationErrorsException)
            {
                // Message variant .0 is used unless operations are removed, in which case variant
                // .1 replaces it.
                var message = string.Format(L("CaptureBackgroundJob.Val.ErrorsDetectedInInputFile.0"), ic.SourceFileName);

                try
                {
                    // Operations are removed only when the tenant setting allows it and the
                    // failing file feeds the Operacion entity.
                    var doRemoveOps = _captureImportConfigurations.Any(x => x.EntityKind == SosCaptureEntityKind.Operacion && x.ImportConfigurationId == ic.Id);
                    if (_removeOpsIfTooManyErrorsDetected && doRemoveOps)
                    {
                        message = string.Format(L("CaptureBackgroundJob.Val.ErrorsDetectedInInputFile.1"), ic.SourceFileName);
                        // Removes this execution's operations and their control rows. Failures
                        // inside that method's try are logged and swallowed.
                        RemoveNotProcessedOperationsAndControlRecords();
                    }
                }
                finally
                {
                    // The report is sent even if the removal throws.
                    await GenerateErrorReportFileAndSendNotificationAsync(ic, tooManyValidationErrorsException.Errors, tooManyValidationErrorsException.Message, message);
                }

                // Rethrown so that ExecuteAsync ends the execution in state 1.
                throw;
            }
            finally
            {
                TaskLogger($"{nameof(ExecuteCaptureAsync)} - END - Capture '{ic.SourceFileName}' into '{ic.RepositoryName}' using '{ic.Name}'.", LogSeverity.Info);
            }
        }

        private async Task GenerateErrorReportFileAndSendNotificationAsync(ImportConfiguration ic, List<InputFileException> fileExceptions, string message, string details = null)
        {
            TaskLogger(nameof(GenerateErrorReportFileAndSendNotificationAsync) + " - START", LogSeverity.Info);
            try
            {
                var reportTitle = LS("Data", "Data.Output.Error.Title") + " " + ic.SourceFileName;
                // The separator matches the title length, so the title is framed exactly.
                var sep = new string('=', reportTitle.Length);

                // A StreamWriter over a MemoryStream writes UTF-8 without a byte order mark by
                // default.
                using (var ms = new MemoryStream())
                using (StreamWriter writer = new StreamWriter(ms))
                {
                    using (var uow = UnitOfWorkManager.Begin())
                    {
                        using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                        {
                            writer.WriteLine(sep);
                            writer.WriteLine(reportTitle);
                            writer.WriteLine(sep);
                            // The detail text is used when given, otherwise the short message.
                            writer.WriteLine(details ?? message);
                            writer.WriteLine();

                            // With a null or empty list, the errors header is left out and the
                            // report holds only the text above it.
                            if (fileExceptions?.Count > 0)
                            {
                                writer.WriteLine(LS("Data", "Data.Output.Error.Errors"));
                                foreach (var ie in fileExceptions)
                                {
                                    // Line breaks in messages are flattened so that each error
                                    // stays on one report line.
                                    writer.WriteLine($"  Line {ie.Line}: {ie.Message.Replace(Environment.NewLine, " ")}");
                                }
                            }

                            // Flushing moves the writer's buffered text into the stream before
                            // ToArray copies it.
                            await writer.FlushAsync();
                            ms.Position = 0;

                            // The description is prefixed with TASKSTATUS and the execution id,
                            // which ties the file to this execution.
                            var descr = $"TASKSTATUS={_executionId}|Error report for {ic.SourceFileName}";
                            // The expiry is the start of the current day plus
                            // AppConsts.NotificationAttachmentExpiration, so the file is kept for
                            // somewhat less than that full period.
                            var binobj = new BinaryObject(
                                _tenantId,
                                ms.ToArray(),
                                descr,
                                Clock.Now.Date.Add(AppConsts.NotificationAttachmentExpiration));

                            await _binaryObjectManager.SaveAsync(binobj);

                            // The unit of work is completed before the notification so that the
                            // download id exists when the user opens the link.
                            await uow.CompleteAsync();

                            TaskLogger(descr, LogSeverity.Warn);

                            // Both the file id and the file name are URL-escaped, because the file
                            // name comes from configuration and may contain spaces or "&".
                            var encodedFileId = Uri.EscapeDataString(binobj.Id.ToString());
                            var encodedFileName = Uri.EscapeDataString($"{ic.SourceFileName} Error Report.txt");
                            var downloadUrl = $"/File/DownloadBinaryFile?id={encodedFileId}&contentType=application/octect-stream&fileName={encodedFileName}";

                            // Sent after the unit of work completes, with Warn severity and the
                            // short message rather than the detail text.
                            await DispatchNotificationAsync(_tenant, new WorkerNotificationData()
                            {
                                NotificationName = "Notification.BackgroundJob",
                                Message = message,
                                DownloadUrl = downloadUrl,
                                TenantId = _tenantId,
                                UserIds = new long[] { _userIdentifier.UserId },
                                Severity = NotificationSeverity.Warn
                            });
                        }
                    }
                }
            }
            finally
            {
                TaskLogger(nameof(GenerateErrorReportFileAndSendNotificationAsync) + " - END", LogSeverity.Info);
            }
        }

        /// <summary>
        /// Writes the workflow start failures collected in stage 1 into one numbered report, saves
        /// it and sends the user a download link. The message parameter is a localization key that
        /// L turns into the title, and that title is also the notification text.
        /// </summary>
        private async Task GenerateErrorReportFileAndSendNotificationAsync(string message, ConcurrentBag<string> messages)
        {
            TaskLogger(nameof(GenerateErrorReportFileAndSendNotificationAsync) + " - START", LogSeverity.Info);
            try
            {
                // Counter for the 1-based numbers, so two messages give the lines "  1 A" and "  2
                // B".
                var i = 0;
                var reportTitle = L(message);
                var sep = new string('=', reportTitle.Length);

                using (var ms = new MemoryStream())
                using (StreamWriter writer = new StreamWriter(ms))
                {
                    using (var uow = UnitOfWorkManager.Begin())
                    {
                        using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                        {
                            writer.WriteLine(sep);
                            writer.WriteLine(reportTitle);
                            writer.WriteLine(sep);
                            writer.WriteLine();
                            // The errors header comes from the Globals source, while the per-file
                            // report takes its header from the Data source.
                            writer.WriteLine(LS("Globals", "Lbl.Errors"));



                            // ToArray snapshots the bag.
                            foreach (var v in messages.ToArray())
                            {
                                // Line breaks inside a message become spaces so that each entry
                                // stays on one line. A ConcurrentBag has no defined order, so the
                                // numbering follows the snapshot.
                                writer.WriteLine($"  {++i} {v.Replace(Environment.NewLine, " ")}");
                            }

                            await writer.FlushAsync();
                            ms.Position = 0;

                            // The description carries the execution id in the same TASKSTATUS form
                            // as the per-file report, with a fixed label.
                            var binobj = new BinaryObject(
                                _tenantId,
                                ms.ToArray(),
                                $"TASKSTATUS={_executionId}|SOS capture job error report",
                                Clock.Now.Date.Add(AppConsts.NotificationAttachmentExpiration));

                            await _binaryObjectManager.SaveAsync(binobj);

                            await uow.CompleteAsync();

                            var encodedFileId = Uri.EscapeDataString(binobj.Id.ToString());
                            // Unlike the per-file report, the download name is fixed rather than
                            // built from a source file name.
                            var encodedFileName = Uri.EscapeDataString($"SOS Capture Job Error Report.txt");
                            var downloadUrl = $"/File/DownloadBinaryFile?id={encodedFileId}&contentType=application/octect-stream&fileName={encodedFileName}";

                            await DispatchNotificationAsync(_tenant, new WorkerNotificationData()
                            {
                                NotificationName = "Notification.BackgroundJob",
                                Message = reportTitle,
                                DownloadUrl = downloadUrl,
                                TenantId = _tenantId,
                                UserIds = new long[] { _userIdentifier.UserId },
                                Severity = NotificationSeverity.Warn
                            });
                        }
                    }
                }
            }
            finally
            {
                TaskLogger(nameof(GenerateErrorReportFileAndSendNotificationAsync) + " - END", LogSeverity.Info);
            }
        }

        /// <summary>
        /// Turns the alert ids stored on the configuration into DTOs of the enabled alerts, in the
        /// stored order. An id without a row throws a ValidationException, and a disabled alert is
        /// dropped without an error. A repeated id gives a repeated entry, so that alert is
        /// evaluated twice for each element.
        /// </summary>
        private List<SosAlertConfigurationDto> LoadAlertConfigurations()
        {
            TaskLogger($"{TaskName} - {nameof(LoadAlertConfigurations)} - START", LogSeverity.Info);
            try
            {
                // An empty or missing list yields an empty result, and stage 1 is then skipped.
                var alertIds = _config.SerializedAlertConfigurations.DeserializeFromJson<long[]>(Array.Empty<long>());
                if (alertIds.Length == 0)
                {
                    return new List<SosAlertConfigurationDto>(0);
                }
                else
                {
                    SosAlertConfiguration aconfig;

                    // One unit of work scoped to the tenant covers all the lookups.
                    using (var uow = UnitOfWorkManager.Begin())
                    using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                    using (var cctx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                    {
                        try
                        {
                            var list = new List<SosAlertConfigurationDto>(alertIds.Length);

                            for (int i = 0; i < alertIds.Length; i++)
                            {
                                // An id with no matching row fails the whole job.
                                aconfig = cctx.SosAlertConfiguration.AsNoTracking().FirstOrDefault(x => x.Id == alertIds[i]);
                                if (aconfig == null)
                                {
                                    throw new Errors.ValidationException(L("CaptureBackgroundJob.Val.AlertNotFound"));
                                }
                                else if (aconfig.IsEnabled)
                                {
                                    // Only enabled alerts reach the list, so when every alert is
                                    // disabled the list is empty and stage 1 is skipped.
                                    list.Add(_objectMapper.Map<SosAlertConfigurationDto>(aconfig));
                                }
                            }
                            return list;
                        }
                        finally
                        {
                            // Complete runs in the finally block, so the unit of work is completed
                            // even when validation throws.
                            uow.Complete();
                        }
                    }
                }
            }
            finally
            {
                TaskLogger($"{TaskName} - {nameof(LoadAlertConfigurations)} - END", LogSeverity.Info);
            }
        }

        /// <summary>
        /// Appends to the list, so the call order decides the import order.
        /// </summary>
        private static async Task LoadImportConfigurationForEntityAsync(ComplianceDbContext cntx, SosCaptureConfigurationImportCnfg[] from, List<ImportConfiguration> into, SosCaptureEntityKind ofKind)
        {
            ImportConfiguration ic;
            // Entries of the requested kind keep their order from the serialized configuration.
            foreach (var iconf in from.Where(x => x.EntityKind == ofKind))
            {
                ic = await cntx.ImportConfiguration.AsNoTracking().FirstOrDefaultAsync(x => x.Id == iconf.ImportConfigurationId);
                // An id with no matching row is dropped here. LoadConfiguration detects the drop
                // by comparing counts.
                if (ic != null)
                {
                    into.Add(ic);
                }
            }
        }

        /// <summary>
        /// Loads the capture configuration and everything the run needs from it: the business-rules
        /// identifier, the import configurations in entity-kind order, the markers of this
        /// execution and the optional risk matrices. Each configured import is checked for validity
        /// and, when the import runs, for its file. A missing configuration, import configuration
        /// or matrix throws a ValidationException before any file is read.
        /// </summary>
        private async Task LoadConfiguration()
        {
            TaskLogger($"{nameof(LoadConfiguration)} - START", LogSeverity.Info);
            try
            {
                // Resolved only to validate the configured matrices, and released in the finally
                // below.
                var matchAssessmentService = IocManager.Instance.Resolve<RiskAssessmentService>(new { tenantId = _tenantId, senderExecutionId = _executionId });


                using (var uow = UnitOfWorkManager.Begin())
                {
                    using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                    using (var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                    {
                        try
                        {
                            // The tenant filter keeps a configuration id from another tenant from
                            // being loaded.
                            var config = await cntx.SosCaptureConfiguration.AsNoTracking().FirstOrDefaultAsync(x => x.Id == _configurationId && x.TenantId == _tenantId);
                            // The result is stored before the null check, so a missing
                            // configuration leaves the field null.
                            _config = config;

                            if (_config == null)
                            {
                                throw new Errors.ValidationException(L("CaptureBackgroundJob.Val.ConfigNotFound"));
                            }

                            // The identifier now includes the configuration id, so control rows of
                            // different configurations do not collide.
                            _businessRulesIdentifier = new GenericIdentifier(TaskName, _config.Id.ToString());
                            // From here on, every control-row query uses this configuration's
                            // identifier instead of the placeholder "0".
                            _businessRulesIdentifierString = _businessRulesIdentifier.ToString();


                            // An empty array is passed as the fallback value for the
                            // deserialization.
                            _captureImportConfigurations = _config.SerializedImportConfigurations.DeserializeFromJson<SosCaptureConfigurationImportCnfg[]>(Array.Empty<SosCaptureConfigurationImportCnfg>());
                            if (_captureImportConfigurations.Length >= 0)
                            {
                                // Loaded once per run.
                                _processedImportConfigurations = cntx.SosCaptureImportProcessControl.AsNoTracking().Where(x => x.ExecutionId == _executionId && x.TenantId == _tenantId).ToList();

                                _importConfigurations = new List<ImportConfiguration>(_captureImportConfigurations.Length);

                                // Entity kinds are imported in this fixed order, with master data
                                // first and operations last.
                                await LoadImportConfigurationForEntityAsync(cntx, _captureImportConfigurations, _importConfigurations, SosCaptureEntityKind.ContratoLaboral);
                                await LoadImportConfigurationForEntityAsync(cntx, _captureImportConfigurations, _importConfigurations, SosCaptureEntityKind.Empresa);
                                await LoadImportConfigurationForEntityAsync(cntx, _captureImportConfigurations, _importConfigurations, SosCaptureEntityKind.Contrato);
                                await LoadImportConfigurationForEntityAsync(cntx, _captureImportConfigurations, _importConfigurations, SosCaptureEntityKind.Persona);
                                await LoadImportConfigurationForEntityAsync(cntx, _captureImportConfigurations, _importConfigurations, SosCaptureEntityKind.PersonaEmpresaRelacion);
                                await LoadImportConfigurationForEntityAsync(cntx, _captureImportConfigurations, _importConfigurations, SosCaptureEntityKind.PersonaSucursalRelacion);
                                await LoadImportConfigurationForEntityAsync(cntx, _captureImportConfigurations, _importConfigurations, SosCaptureEntityKind.PersonaRolEnEmpresa);
                                await LoadImportConfigurationForEntityAsync(cntx, _captureImportConfigurations, _importConfigurations, SosCaptureEntityKind.Operacion);

                                // Any configured id that does not resolve fails the job before a
                                // file is touched.
                                if (_importConfigurations.Count != _captureImportConfigurations.Length)
                                {
                                    // For example, three configured entries with one unknown id
                                    // load only two, and the mismatch throws. An entry whose kind
                                    // is none of the eight loaded above is never loaded either,
                                    // and it causes the same error.
                                    throw new Errors.ValidationException(L("CaptureBackgroundJob.Val.MissingImportConfigurations"));
                                }

                                // Validation runs after loading, so the run fails on the first
                                // invalid configuration in import order.
                                foreach (var ic in _importConfigurations)
                                {
                                    EnsureImportConfigurationIsValid(ic);
                                }
                            }
                            else
                            {
                                throw new Errors.ValidationException(L("CaptureBackgroundJob.Val.NoImportConfigurations"));
                            }





                            // A missing risk matrix configuration leaves both matrices null.
                            _riskEvalConfig = _config.SerializedRiskMatrixConfiguration.DeserializeFromJson<SosCaptureConfigurationRiskMatrixCnfg>();
                            if (_riskEvalConfig != null)
                            {
                                // Zero or a negative id means no matrix for this person type.
                                if (_riskEvalConfig.PersonTypePersonaFisicaMatrixId > 0)
                                {
                                    // The matrix is looked up by id alone, so tenant ownership and
                                    // deletion are checked on the loaded row.
                                    _pfmatrix = cntx.MatrixConfiguration.AsNoTracking().FirstOrDefault(x => x.Id == _riskEvalConfig.PersonTypePersonaFisicaMatrixId);
                                    if (_pfmatrix == null || _pfmatrix.TenantId != _tenantId || _pfmatrix.IsDeleted)
                                    {
                                        throw new Errors.ValidationException(L("CaptureBackgroundJob.Val.PFRiskMatrix.NotFound"));
                                    }

                                    // The risk assessment service checks the matrix itself, and
                                    // whatever it throws leaves LoadConfiguration from here.
                                    matchAssessmentService.ValidateMatrixConfiguration(_pfmatrix);
                                }
                            }

                            // The PersonaJuridica matrix follows the same rules on its own. Either
                            // matrix, both or neither may be set.
                            if (_riskEvalConfig != null)
                            {
                                if (_riskEvalConfig.PersonTypePersonaJuridicaMatrixId > 0)
                                {
                                    _pjmatrix = cntx.MatrixConfiguration.AsNoTracking().FirstOrDefault(x => x.Id == _riskEvalConfig.PersonTypePersonaJuridicaMatrixId);
                                    if (_pjmatrix == null || _pjmatrix.TenantId != _tenantId || _pjmatrix.IsDeleted)
                                    {
                                        throw new Errors.ValidationException(L("CaptureBackgroundJob.Val.PJRiskMatrix.NotFound"));
                                    }

                                    matchAssessmentService.ValidateMatrixConfiguration(_pjmatrix);
                                }
                            }

                        }
                        finally
                        {
                            // Runs even when validation throws, so the resolved service is always
                            // released.
                            await uow.CompleteAsync();
                            IocManager.Instance.Release(matchAssessmentService);
                        }
                    }
                }
            }
            finally
            {
                TaskLogger($"{nameof(LoadConfiguration)} - END", LogSeverity.Info);
            }
        }

        /// <summary>
        /// Validates the job arguments in a fixed order and copies them into fields, throwing
        /// ArgumentException at the first missing or invalid one. After that it resolves the
        /// tenant. An unknown tenant removes the recurring job, and the exception is rethrown. The
        /// log header is written last, so it appears only when every argument and the tenant are
        /// valid.
        /// </summary>
        private void ProcessArguments(JobArgs args)
        {
            // Every argument check throws ArgumentException, which ExecuteAsync maps to state 6.
            if (0 >= args.TenantId)
            {
                throw new ArgumentException("Missing args.TenantId!");
            }
            // Each field is assigned as soon as its check passes, so a later failure leaves the
            // earlier fields set for the failure handling in ExecuteAsync.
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


            // A null Args collection makes FirstOrDefault throw ArgumentNullException, which also
            // ends in the ArgumentException branch of ExecuteAsync.
            var arg = args.Args.FirstOrDefault(x => x.Name == RecurringJobIdArgName);
            if (arg == null || string.IsNullOrWhiteSpace(arg.Value))
            {
                throw new ArgumentException($"Missing argument: {RecurringJobIdArgName}.");
            }
            _recurringJobId = arg.Value;


            arg = args.Args.FirstOrDefault(x => x.Name == ConfigurationIdArgName);
            // Any text that long.TryParse accepts passes, including 0 or a negative number. Such
            // ids fail later when no configuration matches.
            if (arg == null || !long.TryParse(arg.Value, out var id))
            {
                throw new ArgumentException($"Missing or invalid argument: {ConfigurationIdArgName}.");
            }
            _configurationId = id;


            arg = args.Args.FirstOrDefault(x => x.Name == SourceDirectoryArgName);
            if (arg == null || string.IsNullOrWhiteSpace(arg.Value))
            {
                throw new ArgumentException($"Missing argument: {SourceDirectoryArgName}.");
            }
            _sourceDirectory = arg.Value;

            arg = args.Args.FirstOrDefault(x => x.Name == BackupDirectoryArgName);
            // An absent or blank backup directory means the input files are deleted instead of
            // moved.
            _backupDirectory = arg?.Value;



            arg = args.Args.FirstOrDefault(x => x.Name == SkipImportProcessArgName);
            // A missing or unparsable value means the import runs.
            if (arg != null && bool.TryParse(arg.Value, out var skipImport))
            {
                // bool.TryParse ignores case, so "True" and "TRUE" also skip the import. Any other
                // text leaves the import on.
                _skipImportProcess = skipImport;
            }
            else
            {
                _skipImportProcess = false;
            }







            try
            {
                _tenant = GetTenant(_tenantId);
            }
            catch (InvalidOperationException)
            {
                // An unknown tenant removes this recurring job so that it stops firing.
                new RecurringJobManager().RemoveIfExists(_recurringJobId);

                // The rethrown InvalidOperationException is not an ArgumentException, so
                // ExecuteAsync handles it in the general branch.
                throw;
            }

            WriteLogHeader(args, _executionId, TaskName, L("CaptureBackgroundJob.FriendlyName"), L("CaptureBackgroundJob.Description"));
        }

        /// <summary>
        /// Stores a marker that this import configuration finished for the current execution, in
        /// its own unit of work so that it is saved at once. ExecuteAsync's finally deletes all
        /// markers of the execution, so the skip check in ExecuteCaptureAsync only finds markers
        /// left over from an earlier run with the same execution id.
        /// </summary>
        private void RegisterProcessedImportConfiguration(ImportConfiguration ic)
        {
            TaskLogger($"{nameof(RegisterProcessedImportConfiguration)} - START", LogSeverity.Info);
            try
            {
                using (var uow = UnitOfWorkManager.Begin())
                {
                    using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                    using (var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                    {
                        try
                        {
                            cntx.SosCaptureImportProcessControl.Add(new SosCaptureImportProcessControl
                            {
                                TenantId = _tenantId,
                                ExecutionId = _executionId,
                                ImportConfigurationId = ic.Id
                            });

                            cntx.SaveChanges();
                        }
                        finally
                        {
                            // Complete runs in the finally, so it is called even when SaveChanges
                            // throws.
                            uow.Complete();
                        }
                    }
                }
            }
            finally
            {
                TaskLogger($"{nameof(RegisterProcessedImportConfiguration)} - END", LogSeverity.Info);
            }
        }

        /// <summary>
        /// Gives this execution's claimed control rows back by setting their ExecutionId to null,
        /// so a later run can claim them again. The work goes in batches of 1000: 2300 rows take
        /// updates of 1000, 1000 and 300. Any exception is logged as Fatal and swallowed, so the
        /// failure branches of ExecuteAsync go on to record the end state.
        /// </summary>
        private void ReleaseBusinessRulesLockedElements()
        {
            TaskLogger($"{TaskName} - {nameof(ReleaseBusinessRulesLockedElements)} - START", LogSeverity.Info);
            try
            {
                Stopwatch sw;
                using var api = new SqlServerApi(GetDbConnection(_tenant));
                using var command = api.CreateCommand(System.Data.CommandType.Text, 0);


                sw = Stopwatch.StartNew();
                command.CommandText = "select count(1) from [Sos].[CaptureBusinessRulesProcessControl]\r\n" +
                                    "                                           where [BusinessRulesIdentifier] = @p_BusinessRulesIdentifier\r\n" +
                                    "                                             and [ExecutionId] = @p_ExecutionId\r\n" +
                                    "                                             and [TenantId] = @p_TenantId";
                command.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_BusinessRulesIdentifier", System.Data.SqlDbType.NVarChar)
                {
                    Value = _businessRulesIdentifierString,
                    Size = _businessRulesIdentifierString.Length
                });
                command.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_ExecutionId", System.Data.SqlDbType.NVarChar)
                {
                    Value = _executionId,
                    Size = _executionId.Length
                });
                command.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_TenantId", System.Data.SqlDbType.Int)
                {
                    Value = _tenantId
                });
                TaskLogger(command, $"Count elements to release for: '{_businessRulesIdentifierString}'.", LogSeverity.Debug);


                // Releases are done in batches of 1000 until no row remains claimed by this
                // execution.
                while (api.ExecuteCountStatement(command) > 0)
                {
                    using var updateCommand = api.CreateCommand(System.Data.CommandType.Text, 0);

                    updateCommand.CommandText = "update top(1000) [Sos].[CaptureBusinessRulesProcessControl] set [ExecutionId] = null\r\n" +
                                                "                                                    where [BusinessRulesIdentifier] = @p_BusinessRulesIdentifier\r\n" +
                                                "                                                      and [ExecutionId] = @p_ExecutionId\r\n" +
                                                "                                                      and [TenantId] = @p_TenantId";
                    updateCommand.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_BusinessRulesIdentifier", System.Data.SqlDbType.NVarChar)
                    {
                        Value = _businessRulesIdentifierString,
                        Size = _businessRulesIdentifierString.Length
                    });
                    updateCommand.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_ExecutionId", System.Data.SqlDbType.NVarChar)
                    {
                        Value = _executionId,
                        Size = _executionId.Length
                    });
                    updateCommand.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_TenantId", System.Data.SqlDbType.Int)
                    {
                        Value = _tenantId
                    });
                    TaskLogger(updateCommand, $"Releasing elements for: '{_businessRulesIdentifierString}'.", LogSeverity.Debug);

                    api.ExecuteNonQuery(updateCommand);
                }
                sw.Stop();
                TaskLogger($"[PERF] - {TaskName} - {nameof(ReleaseBusinessRulesLockedElements)} - Took: {sw.ElapsedMilliseconds} ms.", LogSeverity.Warn);
            }
            catch (Exception ex)
            {
                TaskLogger("ReleaseBusinessRulesLockedElements failed!", ex, LogSeverity.Fatal);
            }
            finally
            {
                TaskLogger($"{TaskName} - {nameof(ReleaseBusinessRulesLockedElements)} - END", LogSeverity.Info);
            }
        }

        /// <summary>
        /// Deletes this execution's control rows instead of releasing them, in batches of 1000, on
        /// an explicitly opened connection. It runs on cancellation and after operations are
        /// removed for too many input errors. Like the release method, it logs any exception as
        /// Fatal and does not rethrow it.
        /// </summary>
        private void RemoveBusinessRulesLockedElements()
        {
            TaskLogger($"{TaskName} - {nameof(RemoveBusinessRulesLockedElements)} - START", LogSeverity.Info);
            try
            {
                Stopwatch sw;
                using var api = new SqlServerApi(GetDbConnection(_tenant));
                using var command = api.CreateCommand(System.Data.CommandType.Text, 0);

                sw = Stopwatch.StartNew();

                try
                {
                    api.OpenConnection();

                    command.CommandText = "select count(1) from [Sos].[CaptureBusinessRulesProcessControl]\r\n" +
                                            "                                               where [BusinessRulesIdentifier] = @p_BusinessRulesIdentifier\r\n" +
                                            "                                                 and [ExecutionId] = @p_ExecutionId\r\n" +
                                            "                                                 and [TenantId] = @p_TenantId";
                    command.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_BusinessRulesIdentifier", System.Data.SqlDbType.NVarChar)
                    {
                        Value = _businessRulesIdentifierString,
                        Size = _businessRulesIdentifierString.Length
                    });
                    command.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_ExecutionId", System.Data.SqlDbType.NVarChar)
                    {
                        Value = _executionId,
                        Size = _executionId.Length
                    });
                    command.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_TenantId", System.Data.SqlDbType.Int)
                    {
                        Value = _tenantId
                    });
                    TaskLogger(command, $"Count elements to remove for: '{_businessRulesIdentifierString}'.", LogSeverity.Debug);


                    // Deletes this execution's control rows in batches of 1000 until none remain.
                    while (api.ExecuteCountStatement(command) > 0)
                    {
                        using var deleteCommand = api.CreateCommand(System.Data.CommandType.Text, 0);

                        deleteCommand.CommandText = "delete top(1000) from [Sos].[CaptureBusinessRulesProcessControl]\r\n" +
                                                    "                                                        where [BusinessRulesIdentifier] = @p_BusinessRulesIdentifier\r\n" +
                                                    "                                                          and [ExecutionId] = @p_ExecutionId\r\n" +
                                                    "                                                          and [TenantId] = @p_TenantId";
                        deleteCommand.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_BusinessRulesIdentifier", System.Data.SqlDbType.NVarChar)
                        {
                            Value = _businessRulesIdentifierString,
                            Size = _businessRulesIdentifierString.Length
                        });
                        deleteCommand.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_ExecutionId", System.Data.SqlDbType.NVarChar)
                        {
                            Value = _executionId,
                            Size = _executionId.Length
                        });
                        deleteCommand.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_TenantId", System.Data.SqlDbType.Int)
                        {
                            Value = _tenantId
                        });
                        TaskLogger(deleteCommand, $"Removing elements for: '{_businessRulesIdentifierString}'.", LogSeverity.Debug);

                        api.ExecuteNonQuery(deleteCommand);
                    }
                }
                finally
                {
                    api.CloseConnection();
                }

                sw.Stop();
                TaskLogger($"[PERF] - {TaskName} - {nameof(RemoveBusinessRulesLockedElements)} - Removing took: {sw.ElapsedMilliseconds} ms.", LogSeverity.Warn);
            }
            catch (Exception ex)
            {
                TaskLogger("RemoveBusinessRulesLockedElements failed!", ex, LogSeverity.Fatal);
            }
            finally
            {
                TaskLogger($"{TaskName} - {nameof(RemoveBusinessRulesLockedElements)} - END", LogSeverity.Info);
            }
        }

        /// <summary>
        /// Deletes the operation rows whose ids appear in this execution's control rows, in batches
        /// of 1000, and then deletes those control rows. The operations go first because their
        /// delete finds them through the control rows, so the reverse order would find nothing to
        /// delete.
        /// </summary>
        private void RemoveNotProcessedOperationsAndControlRecords()
        {
            TaskLogger($"{TaskName} - {nameof(RemoveNotProcessedOperationsAndControlRecords)} - START", LogSeverity.Info);
            Stopwatch sw;
            // The table name comes from the configuration's business setting and is read before
            // the try, so a failure here is not caught by this method's handler.
            string table = _config.Business.GetOperationTableName();

            try
            {
                using (var api = new SqlServerApi(GetDbConnection(_tenant)))
                using (var command = api.CreateCommand(System.Data.CommandType.Text, 0))
                {
                    sw = Stopwatch.StartNew();

                    try
                    {
                        api.OpenConnection();

                        // Removes the operation rows whose ids are still listed in this
                        // execution's control rows.
                        command.CommandText = $"select count(1) from [Sos].[{table}]\r\n" +
                                            "                                                where [Id] in (select [OperationId] from [Sos].[CaptureBusinessRulesProcessControl]\r\n" +
                                            "                                                                where [BusinessRulesIdentifier] = @p_BusinessRulesIdentifier\r\n" +
                                            "                                                                  and [ExecutionId] = @p_ExecutionId\r\n" +
                                            "                                                                  and [TenantId] = @p_TenantId)";
                        command.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_BusinessRulesIdentifier", System.Data.SqlDbType.NVarChar)
                        {
                            Value = _businessRulesIdentifierString,
                            Size = _businessRulesIdentifierString.Length
                        });
                        command.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_ExecutionId", System.Data.SqlDbType.NVarChar)
                        {
                            Value = _executionId,
                            Size = _executionId.Length
                        });
                        command.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_TenantId", System.Data.SqlDbType.Int)
                        {
                            Value = _tenantId
                        });
                        TaskLogger(command, $"Count operations to remove for: '{_businessRulesIdentifierString}'.", LogSeverity.Debug);


                        // Each batch recounts through the same subquery, so the loop ends once no
                        // listed operation row remains.
                        while (api.ExecuteCountStatement(command) > 0)
                        {
                            using var deleteCommand = api.CreateCommand(System.Data.CommandType.Text, 0);

                            deleteCommand.CommandText = $"delete top(1000) from [Sos].[{table}] \r\n" +
                                                    "                                                         where [Id] in (select [OperationId] from [Sos].[CaptureBusinessRulesProcessControl]\r\n" +
                                                    "                                                                         where [BusinessRulesIdentifier] = @p_BusinessRulesIdentifier\r\n" +
                                                    "                                                                           and [ExecutionId] = @p_ExecutionId\r\n" +
                                                    "                                                                           and [TenantId] = @p_TenantId)";
                            deleteCommand.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_BusinessRulesIdentifier", System.Data.SqlDbType.NVarChar)
                            {
                                Value = _businessRulesIdentifierString,
                                Size = _businessRulesIdentifierString.Length
                            });
                            deleteCommand.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_ExecutionId", System.Data.SqlDbType.NVarChar)
                            {
                                Value = _executionId,
                                Size = _executionId.Length
                            });
                            deleteCommand.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_TenantId", System.Data.SqlDbType.Int)
                            {
                                Value = _tenantId
                            });
                            TaskLogger(deleteCommand, $"Removing operations for: '{_businessRulesIdentifierString}'.", LogSeverity.Debug);

                            api.ExecuteNonQuery(deleteCommand);
                        }
                    }
                    finally
                    {
                        api.CloseConnection();
                    }

                    sw.Stop();
                    TaskLogger($"[PERF] - {TaskName} - {nameof(RemoveNotProcessedOperationsAndControlRecords)} - Removing took: {sw.ElapsedMilliseconds} ms.", LogSeverity.Warn);
                }

                // Runs only after the operation deletes succeed, because an exception above jumps
                // straight to the handler.
                RemoveBusinessRulesLockedElements();
            }
            catch (Exception ex)
            {
                TaskLogger("RemoveNotProcessedOperationsAndControlRecords failed!", ex, LogSeverity.Fatal);
            }
            finally
            {
                TaskLogger($"{TaskName} - {nameof(RemoveNotProcessedOperationsAndControlRecords)} - END", LogSeverity.Info);
            }
        }

        /// <summary>
        /// Marks one operation as done for stage 1 and deletes its control row, both on the
        /// element's open connection and without a transaction of its own. The completion callback
        /// set in stage 1 calls it, with the operation table taken from the configuration's entity
        /// type. If the update throws, the delete does not run and the control row stays claimed by
        /// this execution.
        /// </summary>
        private void RemoveProcessControlRecordAndSetOperationBusinessRules1(SqlServerApi dbapi, Type operationType, SosCaptureBusinessRulesProcessControl brpc)
        {
            TaskLogger($"{nameof(RemoveProcessControlRecordAndSetOperationBusinessRules1)} - START", LogSeverity.Info);
            try
            {
                var sw = Stopwatch.StartNew();
                // The -1 passed here differs from the 0 used by the batch commands.
                using (var command = dbapi.CreateCommand(System.Data.CommandType.Text, -1))
                {
                    // The operation flag is set before the control row is deleted.
                    command.CommandText = $"UPDATE [Sos].[{operationType.GetEntityTableName()}] SET [BusinessRules1] = 1 WHERE [Id] = @p_Id";
                    command.Parameters.Add(new SqlParameter("@p_Id", System.Data.SqlDbType.NVarChar)
                    {
                        Value = brpc.OperationId,
                        Size = brpc.OperationId.Length
                    });
                    TaskLogger(command, $"Setting {nameof(brpc.BusinessRules1)} for op: {brpc.OperationId}", LogSeverity.Debug);

                    dbapi.ExecuteNonQuery(command);
                }
                sw.Stop();
                // As with the stage timings, only statements that take 10 ms or more are logged.
                if (sw.ElapsedMilliseconds > 9)
                {
                    TaskLogger($"[PERF] UPDATE {operationType.GetEntityTableName()} {brpc.OperationId} took: {sw.ElapsedMilliseconds} ms", LogSeverity.Warn);
                }

                sw = Stopwatch.StartNew();
                using (var command = dbapi.CreateCommand(System.Data.CommandType.Text, -1))
                {
                    // The control row is deleted by its own Id, not by its operation id.
                    command.CommandText = "DELETE FROM [Sos].[CaptureBusinessRulesProcessControl] WHERE [Id] = @p_Id";
                    command.Parameters.Add(new SqlParameter("@p_Id", System.Data.SqlDbType.NVarChar)
                    {
                        Value = brpc.Id,
                        Size = brpc.Id.Length
                    });
                    TaskLogger(command, $"Removing CaptureBusinessRulesProcessControl record: {brpc.Id}", LogSeverity.Debug);

                    dbapi.ExecuteNonQuery(command);
                }

                sw.Stop();
                if (sw.ElapsedMilliseconds > 9)
                {
                    TaskLogger($"[PERF] DELETE CaptureBusinessRulesProcessControl {brpc.Id} took: {sw.ElapsedMilliseconds} ms", LogSeverity.Warn);
                }
            }
            finally
            {
                TaskLogger($"{nameof(RemoveProcessControlRecordAndSetOperationBusinessRules1)} - END", LogSeverity.Info);
            }
        }

        /// <summary>
        /// Deletes every import marker of this tenant and execution in one unit of work. It runs
        /// before the file cleanup in ExecuteAsync's finally, and an exception here propagates past
        /// that cleanup.
        /// </summary>
        private void RemoveProcessedImportConfigurations()
        {
            TaskLogger("RemoveProcessedImportConfiguration - START", LogSeverity.Info);
            try
            {
                using (var uow = UnitOfWorkManager.Begin())
                {
                    using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                    using (var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                    {
                        try
                        {
                            // Clears the per-execution import markers.
                            foreach (var entity in cntx.SosCaptureImportProcessControl.Where(x => x.TenantId == _tenantId && x.ExecutionId == _executionId).ToList())
                            {
                                cntx.SosCaptureImportProcessControl.Remove(entity);
                            }

                            // Markers are removed one by one through the context and saved with a
                            // single SaveChanges.
                            cntx.SaveChanges();
                        }
                        finally
                        {
                            uow.Complete();
                        }
                    }
                }
            }
            finally
            {
                TaskLogger("RemoveProcessedImportConfiguration - END", LogSeverity.Info);
            }
        }

        /// <summary>
        /// Per-customer request for a risk re-assessment, collected during both business-rule
        /// stages and launched once after them.
        /// </summary>
        private struct RiskEvalLaunchInfo
        {
            /// <summary>
            /// Customer id taken from the element's CustomerId.
            /// </summary>
            public long EntityId;
            /// <summary>
            /// Id of the PersonaFisica or PersonaJuridica matrix, chosen by the element's person
            /// type.
            /// </summary>
            public long MatrixId;
            /// <summary>
            /// Copied from the risk matrix configuration for that person type and passed on to the
            /// launcher.
            /// </summary>
            public bool NotRegisterIfEqualsToLast;

            public RiskEvalLaunchInfo(long entityId, long matrixId, bool notRegisterIfEqualsToLast)
            {
                EntityId = entityId;
                MatrixId = matrixId;
                NotRegisterIfEqualsToLast = notRegisterIfEqualsToLast;
            }
        }
    }
}
