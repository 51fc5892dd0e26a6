/*
 * Runs a tenant-scoped background import of one file. It validates the job arguments, loads the
 * tenant's import configuration from the database, reads the file from the source directory and
 * passes its bytes to a fixed-length or separator-based plain-text import service resolved from
 * the IoC container. ProcessArgumentsAndLoadConfigurationAsync must run first because it fills the
 * instance fields that every later step, catch block and the error-report method read. Row errors,
 * whether returned by the import service or carried by a TooManyValidationErrorsException, are
 * written into a text report that is stored as a binary object and offered to the user as a
 * download link. Once past the null check, each outcome records or tries to record an execution
 * state through StatusService and notifies the requesting user, and once the file path is known
 * the finally block moves the file to the backup directory or deletes it.
 */
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.MultiTenancy;
using Abp.Timing;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.Data.Capture.Services;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.Notifications.Dto;
using Peltafen.Compliance.Storage;

namespace Peltafen.Compliance.Data.Capture
{
    /// <summary>
    /// Job payload for ExecuteAsync. ProcessArgumentsAndLoadConfigurationAsync rejects a TenantId
    /// or ImportConfigurationId of zero or less, a null UserIdentifier and an empty ExecutionId,
    /// FileName or SourceDirectory. BackupDirectory may be left empty.
    /// </summary>
    [Serializable]
    public class ImportServiceArgs
    {
        public int TenantId { get; set; }
        public string TenancyName { get; set; }
        public string ExecutionId { get; set; }
        public Abp.UserIdentifier UserIdentifier { get; set; }
        public long ImportConfigurationId { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// Combined with FileName to form the path of the file that is read and afterwards moved or
        /// deleted.
        /// </summary>
        public string SourceDirectory { get; set; }
        /// <summary>
        /// Optional. When it passes the IsPresent check, the processed file is moved here and
        /// overwrites any file of the same name; otherwise the source file is deleted.
        /// </summary>
        public string BackupDirectory { get; set; }
    }

    /// <summary>
    /// The tenant actually used for queries, status and notifications comes from args.TenantId.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class ImportServiceAsyncBackgroundJob : AgentAsyncBackgroundJobBase<ImportServiceArgs>, ITransientDependency
    {

        /// <summary>
        /// Task name written into the log header by ProcessArgumentsAndLoadConfigurationAsync.
        /// </summary>
        public const string TaskName = "DataImportService";

        private readonly IBinaryObjectManager _binaryObjectManager;

        /// <summary>
        /// Per-run state set by ProcessArgumentsAndLoadConfigurationAsync and read by ExecuteAsync,
        /// its catch and finally blocks, and the error report. The class is a transient dependency,
        /// so each resolved instance holds its own values.
        /// </summary>
        private string _fileName;
        private string _sourceDirectory;
        private string _backupDirectory;
        private ImportConfiguration _configuration;
        /// <summary>
        /// Row errors from the import service or from TooManyValidationErrorsException; a null or
        /// empty list means no error report is produced after the import.
        /// </summary>
        private List<InputFileException> _inputFileExceptions;

        public ImportServiceAsyncBackgroundJob(IBinaryObjectManager binaryObjectManager)
        {
            // Makes L(...) look up keys in the Data localization source; keys from other sources
            // go through LS with an explicit source name.
            LocalizationSourceName = "Data";
            _binaryObjectManager = binaryObjectManager;
        }

        public async override Task ExecuteAsync(ImportServiceArgs args)
        {
            // A null payload throws before the try block, so no status is recorded, no
            // notification is sent and no file is touched.
            if (args == null)
            {
                throw new ArgumentNullException("args");
            }

            // Passed as the source of the exception thrown for an unsupported origin kind.
            string src = GetType().FullName + ".ExecuteAsync";

            // Stays null until the arguments and configuration have loaded; the finally block
            // checks it with IsPresent before moving or deleting the file.
            string path = null;
            var sw = Stopwatch.StartNew();

            try
            {
                // Must run first. It fills the tenant, user, execution id, file fields and
                // _configuration that everything below reads, and any missing argument or
                // configuration problem surfaces here as an exception handled by the catch blocks.
                await ProcessArgumentsAndLoadConfigurationAsync(args);

                // The execution is marked as executing only after the arguments and configuration
                // are accepted, so a failure in the previous step goes straight to an end state.
                await StatusService.SetExecutionExecutingAsync(_tenantId, _executionId);

                using (var fileContent = new MemoryStream())
                {
                    path = Path.Combine(_sourceDirectory, _fileName);
                    // Reads the whole file into memory at once; the stream below receives a copy
                    // of these bytes.
                    var bytesInFile = File.ReadAllBytes(path);
                    // An empty file ends the job with only a warning. The execution is recorded as
                    // cancelled here, and the file is still moved or deleted in finally.
                    if (bytesInFile == null || bytesInFile.Length == 0)
                    {
                        Logger.Info($"Operation cancelled due to no input data!");
                        TaskLogger($"Operation cancelled due to no input data!", Abp.Logging.LogSeverity.Warn);
                        await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Cancelled);

                        await DispatchNotificationAsync(
                            _tenant,
                            new WorkerNotificationData()
                            {
                                NotificationName = "Notification.BackgroundJob",
                                Message = L("Data.Capture.EmptyInputFile", _configuration.SourceFileName),
                                TenantId = _tenantId,
                                UserIds = new[] { _userIdentifier.UserId },
                                Severity = Abp.Notifications.NotificationSeverity.Warn,
                            });

                        return;
                    }

                    fileContent.Write(bytesInFile, 0, bytesInFile.Length);
                    // Rewinds the stream after writing so the import service reads from the first
                    // byte.
                    fileContent.Position = 0;
                    // The stream already holds its own copy, so zeroing the array does not affect
                    // the data passed to the import.
                    Array.Clear(bytesInFile, 0, bytesInFile.Length);

                    //  Procesar archivo a importar.

                    if (_configuration.OriginKind == OriginKind.PlainTextFile)
                    {
                        // Only plain-text files are handled, and any other origin kind throws
                        // below. The loader checks the stored configuration and, on success,
                        // returns the parsed plain-text settings, the target repository and its
                        // column options through out parameters.
                        ImportConfigurationLoaderService configurationLoaderService = new ImportConfigurationLoaderService(
                            this.LocalizationManager,
                            this.UnitOfWorkManager,
                            _tenantId,
                            _userIdentifier);

                        if (configurationLoaderService.LoadAndValidatePlainTextImportConfigurationAndRepository(
                            _configuration,
                            out PlainTextImportConfiguration plainTextConfiguration,
                            out Repository repository,
                            out IEnumerable<RepositoryColumnOptions> repositoryColumnsOptions))
                        {
                            //  Configuration is valid! Import File.
                            TaskLogger( string.Format( L("Data.Capture.ImportLogInfo"), repository.DisplayName, _configuration.Name ),  Abp.Logging.LogSeverity.Info );
                            // Logs the full serialized configuration so the task log shows the
                            // exact settings used for this run.
                            TaskLogger("Configuration: " + _configuration.SerializedImportConfiguration, Abp.Logging.LogSeverity.Info);

                            // Chooses the importer by format. A format other than FixedLength or
                            // WithSeparators runs no importer, leaves _inputFileExceptions null
                            // and so reaches the success notification.
                            if (plainTextConfiguration.Format == PlainTextFormat.FixedLength)
                            {
                                // Resolved with an anonymous object whose property names are
                                // matched to the service's constructor parameters, so these names
                                // must match those parameters. The execution id is passed as the
                                // task name.
                                ImportPlainTextFileOfFixedLengthService importService =
                                    (ImportPlainTextFileOfFixedLengthService)IocManager.Instance.Resolve(typeof(ImportPlainTextFileOfFixedLengthService),
                                    new
                                    {
                                        plainTextImportConfiguration = plainTextConfiguration,
                                        repository = repository,
                                        repositoryColumns = repositoryColumnsOptions,
                                        tenantId = _tenantId,
                                        userId = _userIdentifier.UserId,
                                        taskName = _executionId,
                                        superContext = ""
                                    });
                                try
                                {
                                    // Passes no cancellation token; the returned list holds the
                                    // row errors found while importing the stream.
                                    _inputFileExceptions = importService.ImportPlainTextFileOfFixedLength(
                                        _configuration.SourceFileName,
                                        path,
                                        fileContent,
                                        default(CancellationToken));
                                }
                                finally
                                {
                                    // Releases the transient service back to the container even
                                    // when the import throws.
                                    IocManager.Instance.Release(importService);
                                }
                            }
                            else if (plainTextConfiguration.Format == PlainTextFormat.WithSeparators)
                            {
                                // Same resolve-and-release pattern as the fixed-length branch,
                                // using the separator-based importer.
                                ImportPlainTextFileWithSeparatorsService importService =
                                    (ImportPlainTextFileWithSeparatorsService)IocManager.Instance.Resolve(typeof(ImportPlainTextFileWithSeparatorsService),
                                    new
                                    {
                                        plainTextImportConfiguration = plainTextConfiguration,
                                        repository = repository,
                                        repositoryColumns = repositoryColumnsOptions,
                                        tenantId = _tenantId,
                                        userId = _userIdentifier.UserId,
                                        taskName = _executionId,
                                        superContext = ""
                                    });
                                try
                                {
                                    _inputFileExceptions = importService.ImportPlainTextFileWithSeparators(
                                        _configuration.SourceFileName,
                                        path,
                                        fileContent,
                                        default(CancellationToken));
                                }
                                finally
                                {
                                    IocManager.Instance.Release(importService);
                                }
                            }

                            // With the null-conditional, a null list does not compare greater than
                            // zero, so null and empty both count as no errors.
                            if (_inputFileExceptions?.Count > 0)
                            {
                                // Row errors produce a downloadable report instead of a success
                                // message; the execution is still marked Complete further down.
                                string message = string.Format(L("Data.Captura.InputFile.Val.ErrorsDetected"), _configuration.SourceFileName);
                                await GenerateErrorReportFileAndSendNotificationAsync(message);
                            }
                            else
                            {
                                //  Success notification.
                                string message = string.Format(L("Data.Capture.DataCaptureSuccedeed"),
                                    _configuration.SourceFileName,
                                    _configuration.Name);

                                // Success notification for the requesting user, naming the source
                                // file and the configuration.
                                await DispatchNotificationAsync(
                                    _tenant,
                                    new WorkerNotificationData()
                                    {
                                        NotificationName = "Notification.BackgroundJob",
                                        Message = message,
                                        TenantId = _tenantId,
                                        UserIds = new[] { _userIdentifier.UserId },
                                        Severity = Abp.Notifications.NotificationSeverity.Success,
                                    });
                            }
                        }
                        else
                        {
                            //  Invalid configuration.
                            //  Term process due to invalid configuration.
                            TaskLogger("Import configuration invalidated!", Abp.Logging.LogSeverity.Warn);

                            // An invalid configuration is recorded as an Error end state with the
                            // localized message, and the same message goes to the user.
                            string message = string.Format( L("Data.Capture.ImportConfigurationInvalidated"), _configuration.Name );
                            await StatusService.SetExecutionEndAsync( _tenantId, _executionId, TaskState.Error, message );

                            await DispatchNotificationAsync(
                                _tenant,
                                new WorkerNotificationData()
                                {
                                    NotificationName = "Notification.BackgroundJob",
                                    Message = message,
                                    TenantId = _tenantId,
                                    UserIds = new[] { _userIdentifier.UserId },
                                    Severity = Abp.Notifications.NotificationSeverity.Error,
                                });

                            // Returning here skips the Complete state below, but the finally block
                            // still moves or deletes the file.
                            return;
                        }
                    }
                    else
                    {
                        // An unsupported origin kind aborts the run through the catch blocks
                        // below, which record an Error state and notify the user.
                        throw new PeltafenComplianceException($"Invalid OriginKind {_configuration.OriginKind}", src);
                    }
                }

                // Reached after a successful import, including one that reported row errors.
                await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Complete);
            }
            catch (TooManyValidationErrorsException tmvex)
            {
                // Catch blocks are tried in order, so each exception goes to the first one whose
                // type it matches, and the final Exception block takes the rest.
                TaskLogger("DataImportService failed with TooManyValidationErrorsException", tmvex, Abp.Logging.LogSeverity.Error);
                // The errors gathered before the limit was hit become the report body. The
                // execution is recorded as failed on this path.
                await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Error, tmvex.Message);
                // Replaces any earlier list with the errors carried by the exception so the report
                // lists them. Because no details are passed, the exception message becomes the
                // report's summary line.
                _inputFileExceptions = tmvex.Errors;
                await GenerateErrorReportFileAndSendNotificationAsync(tmvex.Message);
            }
            catch (ConfigurationException cnfgex)
            {
                // Configuration failures, including a missing or invalid import configuration
                // raised while loading, end as Error, and the exception's message goes to the
                // user.
                TaskLogger("DataImportService failed with ConfigurationException", cnfgex, Abp.Logging.LogSeverity.Error);
                await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Error, cnfgex.Message);
                await DispatchNotificationAsync(
                    _tenant,
                    new WorkerNotificationData()
                    {
                        NotificationName = "Notification.BackgroundJob",
                        Message = cnfgex.Message,
                        TenantId = _tenantId,
                        UserIds = new[] { _userIdentifier.UserId },
                        Severity = Abp.Notifications.NotificationSeverity.Error,
                    });
            }
            catch (PeltafenComplianceException wsex)
            {
                // The exception thrown above for an unsupported origin kind is of this type; its
                // message is shown to the user.
                TaskLogger("DataImportService failed with PeltafenComplianceException", wsex, Abp.Logging.LogSeverity.Error);
                await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Error, wsex.Message);
                await DispatchNotificationAsync(
                    _tenant,
                    new WorkerNotificationData()
                    {
                        NotificationName = "Notification.BackgroundJob",
                        Message = wsex.Message,
                        TenantId = _tenantId,
                        UserIds = new[] { _userIdentifier.UserId },
                        Severity = Abp.Notifications.NotificationSeverity.Error,
                    });
            }
            catch (OperationCanceledException)
            {
                // Cancellation is recorded as Cancelled rather than Error, and the user gets a
                // warning built from two localization sources.
                TaskLogger("DataImportService cancelled as user requested", Abp.Logging.LogSeverity.Warn);
                await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Cancelled);

                string message = $"{L("Data.Capture.ImportServiceTask.FriendlyName")}: {LS("Globals", "Msg.BackgroundJobCancelled")}";
                await DispatchNotificationAsync(
                        _tenant,
                        new WorkerNotificationData()
                        {
                            NotificationName = "Notification.BackgroundJob",
                            Message = message,
                            TenantId = _tenantId,
                            UserIds = new[] { _userIdentifier.UserId },
                            Severity = Abp.Notifications.NotificationSeverity.Warn,
                        });
            }
            catch (ArgumentException argumentEx)
            {
                // Missing job arguments reported by ProcessArgumentsAndLoadConfigurationAsync end
                // up here.
                TaskLogger("DataImportService failed with ArgumentException", argumentEx, Abp.Logging.LogSeverity.Error);
                // A failure to record the state is logged and swallowed, so the notification below
                // is still attempted.
                try
                {
                    await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Error, argumentEx.Message);
                }
                catch (Exception ex2)
                {
                    TaskLogger("DataImportService failed to register state", ex2, Abp.Logging.LogSeverity.Error);
                }
                // The user sees a generic localized message from the Globals source instead of the
                // exception text.
                var msg = LS("Globals", "Msg.BackgroundJobFailedWithArgumentException");

                await DispatchNotificationAsync(
                       _tenant,
                       new WorkerNotificationData()
                       {
                           NotificationName = "Notification.BackgroundJob",
                           Message = msg,
                           TenantId = _tenantId,
                           UserIds = new[] { _userIdentifier.UserId },
                           Severity = Abp.Notifications.NotificationSeverity.Error,
                       });
            }
            catch (Exception ex)
            {
                // Any other failure is recorded as Error with the exception message, while the
                // user gets only a generic localized text with Fatal severity. The state write is
                // guarded the same way as on the ArgumentException path.
                TaskLogger("DataImportService failed", ex, Abp.Logging.LogSeverity.Error);
                try
                {
                    await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Error, ex.Message);
                }
                catch (Exception ex2)
                {
                    TaskLogger("DataImportService failed to register state", ex2, Abp.Logging.LogSeverity.Error);
                }

                await DispatchNotificationAsync(
                    _tenant,
                    new WorkerNotificationData()
                    {
                        NotificationName = "Notification.BackgroundJob",
                        Message = L("Data.Capture.Exception"),
                        TenantId = _tenantId,
                        UserIds = new[] { _userIdentifier.UserId },
                        Severity = Abp.Notifications.NotificationSeverity.Fatal,
                    });
            }
            finally
            {
                // Runs on every exit from the try, including the early returns, so a run that got
                // as far as setting the path always tries to move or delete the file.
                if (path.IsPresent())
                {
                    if ( _backupDirectory.IsPresent() )
                    {
                        try
                        {
                            string bkpPath = Path.Combine(_backupDirectory, _fileName);
                            // Overwrites a file of the same name in the backup directory; a failed
                            // move is only logged, and the file stays in place.
                            File.Move(path, bkpPath, true);
                        }
                        catch (Exception exmove)
                        {
                            TaskLogger("Error moving file: " + path, exmove, Abp.Logging.LogSeverity.Error);
                        }
                    }
                    else
                    {
                        try
                        {
                            // Without a backup directory the input is deleted; a failure is only
                            // logged.
                            File.Delete(path);
                        }
                        catch (Exception ex)
                        {
                            TaskLogger("Error deleting file: " + path, ex, Abp.Logging.LogSeverity.Error);
                        }
                    }

                }

                sw.Stop();
                // The parts are printed without zero padding, so 1 minute, 5 seconds and 7 ms
                // shows as 0.0:1:5.7.
                TaskLogger($"Process completed: {sw.Elapsed.Days}.{sw.Elapsed.Hours}:{sw.Elapsed.Minutes}:{sw.Elapsed.Seconds}.{sw.Elapsed.Milliseconds}",
                           Abp.Logging.LogSeverity.Info);
            }
        }

        /// <summary>
        /// Builds a plain-text report in memory, stores it as a tenant binary object and sends the
        /// user a warning with a download link. When details is given, it replaces message as the
        /// report's summary line; the calls in ExecuteAsync pass only message. The method reads
        /// _configuration, _fileName and _inputFileExceptions, so it must run after
        /// ProcessArgumentsAndLoadConfigurationAsync has set them.
        /// </summary>
        private async Task GenerateErrorReportFileAndSendNotificationAsync(string message, string details = null)
        {
            TaskLogger($"GenerateErrorReportFileAndSendNotificationAsync - START", Abp.Logging.LogSeverity.Info);
            try
            {
                string errorReportTitle = string.Concat(L("Data.Output.Error.Title"), " ", _configuration.SourceFileName);
                // An underline of '=' as long as the title; a 20-character title gets 20 '='
                // characters above and below it.
                string underline = new string('=', errorReportTitle.Length);

                TaskLogger(errorReportTitle, Abp.Logging.LogSeverity.Warn);

                using (MemoryStream ms = new MemoryStream())
                {
                    using (StreamWriter writer = new StreamWriter(ms))
                    {
                        // The unit of work is scoped to the job's tenant, so the binary object is
                        // saved for that tenant.
                        using (var uow = UnitOfWorkManager.Begin())
                        using (var uowt = UnitOfWorkManager.Current.SetTenantId(_tenantId))
                        {
                            writer.WriteLine(underline);
                            writer.WriteLine(errorReportTitle);
                            writer.WriteLine(underline);
                            writer.WriteLine(details ?? message);
                            writer.WriteLine();

                            if (_inputFileExceptions?.Count > 0)
                            {
                                writer.WriteLine(L("Data.Output.Error.Errors"));
                                foreach (var e in _inputFileExceptions)
                                {
                                    writer.WriteLine($"  Line {e.Line}: {e.Message.Replace(Environment.NewLine, " ")}");
                                }
                            }

                            // Flushing pushes the writer's buffered text into the stream before
                            // its bytes are copied out.
                            await writer.FlushAsync();

                            // ToArray copies the whole buffer regardless of Position, so rewinding
                            // does not change what is saved.
                            ms.Position = 0;

                            // The description starts with TASKSTATUS= and the execution id, then
                            // names the source file.
                            string descr = "TASKSTATUS=" + _executionId + "|Error report for " + _configuration.SourceFileName;
                            // Expiry is today's date at midnight plus
                            // AppConsts.NotificationAttachmentExpiration.
                            var binobj = new BinaryObject(_tenantId, ms.ToArray(), descr, Clock.Now.Date.Add(AppConsts.NotificationAttachmentExpiration));
                            await _binaryObjectManager.SaveAsync(binobj);

                            // Completing the unit of work before sending the notification commits
                            // the saved report before its link is handed out.
                            await uow.CompleteAsync();

                            TaskLogger(descr, Abp.Logging.LogSeverity.Warn);

                            // Query values are escaped; a file named data.txt gives
                            // data.txt%20Error%20Report.txt.
                            string fileToken = Uri.EscapeDataString(binobj.Id.ToString());
                            string fileNameToDisplayParam = Uri.EscapeDataString(_fileName + " Error Report.txt");
                            string downloadUrl = $"/File/DownloadBinaryFile?id={fileToken}&contentType=application/octect-stream&fileName={fileNameToDisplayParam}";

                            await DispatchNotificationAsync(
                                    _tenant,
                                    new WorkerNotificationData()
                                    {
                                        NotificationName = "Notification.BackgroundJob",
                                        Message = message,
                                        DownloadUrl = downloadUrl,
                                        TenantId = _tenantId,
                                        UserIds = new[] { _userIdentifier.UserId },
                                        Severity = Abp.Notifications.NotificationSeverity.Warn,
                                    });
                        }
                    }
                }
            }
            finally
            {
                // The START and END log lines bracket the report even when it fails; an exception
                // here still propagates to the caller after the END line.
                TaskLogger($"GenerateErrorReportFileAndSendNotificationAsync - END", Abp.Logging.LogSeverity.Info);
            }
        }


        /// <summary>
        /// Checks each argument in turn and throws ArgumentException at the first one missing,
        /// copying accepted values into the instance fields, then loads the import configuration
        /// for the tenant.
        /// </summary>
        private async Task ProcessArgumentsAndLoadConfigurationAsync(ImportServiceArgs args)
        {
            string src = GetType().FullName + ".ProcessArgumentsAndLoadConfigurationAsync";

            if (args.TenantId <= 0)
            {
                throw new ArgumentException(@"Falta args.TenantId!");
            }

            // The tenant is looked up before the remaining checks, so later ArgumentExceptions
            // already have _tenant for their notification.
            _tenantId = args.TenantId;
            _tenant = GetTenant(_tenantId);

            if (args.UserIdentifier == null)
            {
                throw new ArgumentException(@"Falta args.UserIdentifier!");
            }
            _userIdentifier = args.UserIdentifier;

            if (string.IsNullOrWhiteSpace(args.ExecutionId))
            {
                throw new ArgumentException(@"Falta args.ExecutionId!");
            }
            _executionId = args.ExecutionId;

            if (args.ImportConfigurationId <= 0)
            {
                throw new ArgumentException(@"Falta args.ImportConfigurationId!");
            }
            if (string.IsNullOrWhiteSpace(args.FileName))
            {
                throw new ArgumentException(@"Falta args.FileName!");
            }
            _fileName = args.FileName;

            if (string.IsNullOrWhiteSpace(args.SourceDirectory))
            {
                throw new ArgumentException(@"Falta args.SourceDirectory!");
            }
            _sourceDirectory = args.SourceDirectory;

            // Not validated: a value that fails IsPresent makes the finally block in ExecuteAsync
            // delete the file instead of moving it.
            _backupDirectory = args.BackupDirectory;

            // The log header is written only after every required argument is accepted.
            WriteLogHeader(
                args,
                _executionId, 
                TaskName, 
                L("Data.Capture.ImportServiceTask.FriendlyName"),
                L("Data.Capture.ImportServiceTask.Description"));

            // Cargar configuración desde DB

            using (var uow = UnitOfWorkManager.Begin())
            using (var uowt = UnitOfWorkManager.Current.SetTenantId(_tenantId))
            using (var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
            {
                // AsNoTracking reads without change tracking. Matching on TenantId as well means
                // an id belonging to another tenant is treated as not found.
                _configuration = await cntx.ImportConfiguration.AsNoTracking().FirstOrDefaultAsync(
                    x => x.Id == args.ImportConfigurationId && x.TenantId == _tenantId);

                // Missing and invalid configurations both throw ConfigurationException, which
                // ExecuteAsync turns into an Error state and a notification.
                if (_configuration == null)
                {
                    throw new ConfigurationException(
                        string.Format(L("Data.Capture.ImportConfiguration.NotFound"), args.ImportConfigurationId),
                        src);
                }

                if (!_configuration.IsValid)
                {
                    throw new ConfigurationException(
                        string.Format(L("Data.Capture.ImportConfiguration.Invalid"), _configuration.Name),
                        src);
                }

                // Reached only when the configuration is accepted; on a throw, the unit of work is
                // disposed without completing.
                await uow.CompleteAsync();
            } // usings
        }
    }
}
