/*
 * Turns import requests into background import jobs for a tenant. EnqueueImportProcess takes an
 * uploaded file and writes its bytes into the tenant's source directory under a timestamped name.
 * LaunchImportProcess is run by the Hangfire recurring job that ScheduleJob registers, and it
 * expects the configured source file to be there already. Both paths create an execution record,
 * load the import configuration inside a new tenant-scoped unit of work, build an
 * ImportServiceArgs and pass it to EnqueueJob, which queues ImportServiceAsyncBackgroundJob after
 * a short delay and stores the job id on the execution. Validation failures become user
 * notifications instead of being rethrown.
 */
using Abp;
using Abp.BackgroundJobs;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.Extensions;
using Abp.Notifications;
using Abp.Runtime.Session;
using Abp.Threading;
using Hangfire;
using Hangfire.Logging;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.MultiTenancy;

using static Peltafen.Compliance.EntityFrameworkCore.DbContextExtensions;

namespace Peltafen.Compliance.Data.Capture
{
    /// <summary>
    /// Tenant-side only: every public entry point requires a positive tenant id and runs its
    /// database work under that tenant.
    /// </summary>
    [Abp.MultiTenancy.MultiTenancySide(Abp.MultiTenancy.MultiTenancySides.Tenant)]
    public class ImportServiceJobLauncher : AgentJobLauncherBase, ITransientDependency
    {
        private readonly Storage.IBinaryObjectManager _binaryObjectManager;

        public ImportServiceJobLauncher(Storage.IBinaryObjectManager binaryObjectManager)
        {
            // Makes the inherited L() calls resolve keys such as
            // "Data.Capture.ImportServiceTask.FriendlyName" from the "Data" localization source.
            LocalizationSourceName = "Data";
            _binaryObjectManager = binaryObjectManager;
        }
        
        // Recurring job ids NEED to be unique (it's used as the primary key).

        private static string ComputeRecurrentJobId(int tenantId, ImportConfiguration ic)
            => $"Data.ImportConfiguration:{ic.Id}@{tenantId}";

        /// <summary>
        /// Copies a file into the backup directory under a timestamp-prefixed name and overwrites
        /// any file with that name; it does nothing when no backup directory is set.
        /// </summary>
        private void Copy(string sourceDirectory, string backupDirectory, string fileName)
        {
            if (backupDirectory.IsPresent())
            {
                try
                {
                    var srcFile = Path.Combine(sourceDirectory, fileName);
                    // The prefix is the clock time to four fractional-second digits followed by a
                    // literal Z, so "data.csv" becomes "<timestamp>-data.csv" and repeated backups
                    // of the same name rarely collide.
                    var dstFile = Path.Combine(backupDirectory, $"{Abp.Timing.Clock.Now:yyyyMMdd-HHmmss.ffffZ}-{fileName}");
                    File.Copy(srcFile, dstFile, true);
                }
                catch (Exception e)
                {
                    // Copy errors are logged and swallowed, so a failed backup never interrupts
                    // the caller.
                    Logger.Error("DataImportService - Error procesing backup file", e);
                }
            }
        }

        /// <summary>
        /// Accepts an uploaded file for an import that runs after a five-second delay. The order of
        /// steps matters: arguments are checked before anything is created, the execution record is
        /// created before the directories are resolved, and the configuration is loaded before the
        /// file is written, so a missing configuration leaves no file behind.
        /// </summary>
        [UnitOfWork]
        public async Task EnqueueImportProcess(int tenantId, long userId, long importConfigurationId,
                                               string fileName, byte[] fileContent)
        {
            const string logPrefix = "DataImportService";

            if (tenantId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(tenantId));
            }

            if (userId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(userId));
            }

            if (importConfigurationId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(importConfigurationId));
            }

            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new ArgumentException($"Argument {nameof(fileName)} es null or empty.");
            }

            // Path.GetFileName drops any directory part, so "uploads/data.csv" becomes "data.csv"
            // and the file lands directly in the source directory. A name ending in a separator
            // yields an empty string, which the next check rejects.
            fileName = Path.GetFileName(fileName);

            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new ArgumentException($"Argument {nameof(fileName)} does not contain a file name.");
            }

            if (fileContent == null || fileContent.Length == 0)
            {
                throw new ArgumentException($"Argument {nameof(fileContent)} es null or empty.");
            }

            ImportServiceArgs args = null;

            try
            {
                // The execution is recorded first so its ExecutionId can be logged and passed to
                // the job; if a later step throws, this record already exists.
                var executionId = await StatusService.CreateExecutionAsync
                (
                    tenantId,
                    userId,
                    "DataImportService",
                    friendlyName: L("Data.Capture.ImportServiceTask.FriendlyName")
                );

                Logger.Info($"{logPrefix} - EnqueueImportProcess - Starting - TenantId = {tenantId} - ExecutionId = {executionId}");

                var tenant = GetTenant(tenantId);

                this.GetImportServiceDirectories(tenant, out var sourceDirectory, out var backupDirectory);

                // Uses the same timestamp prefix as Copy, so two uploads of "data.csv" get
                // distinct stored names, and the job receives the stored name rather than the
                // original.
                var importedFileName = $"{Abp.Timing.Clock.Now:yyyyMMdd-HHmmss.ffffZ}-{fileName}";

                // RequiresNew opens a unit of work separate from the ambient one created by
                // [UnitOfWork], so it commits on its own when CompleteAsync runs.
                using (var uow = UnitOfWorkManager.Begin(System.Transactions.TransactionScopeOption.RequiresNew))
                {
                    // Applies the tenant filter for this unit of work; the session override below
                    // makes the work run as the given tenant and user.
                    using (UnitOfWorkManager.Current.SetTenantId(tenantId))
                    {
                        using var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
                        using var session = cntx.AbpSession.Use(tenantId, userId);
                        
                        try
                        {
                            // Throws ValidationException when this tenant has no such
                            // configuration; the catch below turns it into a notification.
                            var ic = this.GetConfiguration(cntx, tenantId, importConfigurationId);

                            File.WriteAllBytes(Path.Combine(sourceDirectory, importedFileName), fileContent);

                            args = new ImportServiceArgs
                            {
                                TenantId = tenantId,
                                TenancyName = tenant.TenancyName,
                                ExecutionId = executionId,
                                UserIdentifier = new Abp.UserIdentifier(tenantId, userId),
                                ImportConfigurationId = ic.Id,
                                FileName = importedFileName,
                                SourceDirectory = sourceDirectory,
                                BackupDirectory = backupDirectory
                            };
                        }
                        finally
                        {
                            // Completing in finally commits the unit of work even when the lookup
                            // or the file write throws; the exception still propagates and skips
                            // EnqueueJob.
                            await uow.CompleteAsync();
                        }

                        this.EnqueueJob(args);
                    }
                }
            }
            catch (ValidationException e)
            {
                // Only ValidationException is handled: it is logged, sent to the requesting user
                // as an error notification, and the method returns normally. Other exceptions
                // reach the caller after the end log.
                Logger.Error($"{logPrefix} - TenantId = {tenantId} - ValidationException", e);
                await this.SendNotificationAsync
                (
                    "DataImportService.LaunchImportProcess.ValidationException",
                    new Abp.UserIdentifier(tenantId, userId),
                    message: e.Message,
                    severity: NotificationSeverity.Error
                );
            }
            finally
            {
                Logger.Info($"DataImportService - EnqueueImportProcess - End");
            }
        }

        /// <summary>
        /// Shared by both entry points: queues the import and links the resulting background job id
        /// to the execution.
        /// </summary>
        private void EnqueueJob(ImportServiceArgs args)
        {
            // Args are serialized to JSON only for this log line.
            Logger.Info($"DataImportService - Enqueueing job: {System.Text.Json.JsonSerializer.Serialize(args)}.");

            // The job becomes eligible to run five seconds after it is enqueued.
            var jobDelay = TimeSpan.FromSeconds(5);

            var backgroundJobId = BackgroundJobManager.Enqueue<ImportServiceAsyncBackgroundJob, ImportServiceArgs>
            (
                args,
                priority: BackgroundJobPriority.Normal,
                delay: jobDelay
            );

            // Blocks until the status update finishes; a failure here surfaces as an
            // AggregateException from Wait.
            this.StatusService.SetExecutionEnqueuedAsync(args.TenantId, args.ExecutionId, backgroundJobId).Wait();
        }

        /// <summary>
        /// Called by the recurring job registered in ScheduleJob, with jobId set to that job's own
        /// recurring id. It receives no file: it imports ic.SourceFileName, which must already be
        /// in the tenant's source directory. It runs synchronously and blocks on async calls with
        /// GetResult and Wait.
        /// </summary>
        [UnitOfWork]
        public void LaunchImportProcess(int tenantId, long userId, long importConfigurationId, string jobId)
        {
            const string logPrefix = "DataImportService";

            if (tenantId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(tenantId));
            }

            if (userId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(userId));
            }

            if (importConfigurationId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(importConfigurationId));
            }
            
            if (string.IsNullOrWhiteSpace(jobId))
            {
                throw new ArgumentException($"Argument {nameof(jobId)} is null or empty.");
            }
            
            try
            {
                ImportServiceArgs args = null;

                // A job fires off a new execution.

                var executionId = this.StatusService.CreateExecutionAsync
                (
                    tenantId,
                    userId,
                    "DataImportService",
                    friendlyName: L("Data.Capture.ImportServiceTask.FriendlyName")
                ).GetAwaiter().GetResult();

                Logger.Info($"{logPrefix} - LaunchImportProcess - Starting - TenantId = {tenantId} - ExecutionId = {executionId}");

                var tenant = GetTenant(tenantId);

                this.GetImportServiceDirectories(tenant, out var sourceDirectory, out var backupDirectory);

                using (var uow = UnitOfWorkManager.Begin(System.Transactions.TransactionScopeOption.RequiresNew))
                {
                    using (UnitOfWorkManager.Current.SetTenantId(tenantId))
                    {
                        using var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
                        using var session = cntx.AbpSession.Use(tenantId, userId);
                        
                        try
                        {
                            // A ValidationException here, for a configuration that is deleted or
                            // belongs to another tenant, leads to removal of the recurring job
                            // below.
                            var ic = this.GetConfiguration(cntx, tenantId, importConfigurationId);

                            // Throws if the file wasn't already provisioned.
                            this.EnsureFileExists(sourceDirectory, ic.SourceFileName);

                            // FileName is the configured name as is, with no timestamp prefix, so
                            // every run reads the same file.
                            args = new ImportServiceArgs
                            {
                                TenantId = tenantId,
                                TenancyName = tenant.TenancyName,
                                ExecutionId = executionId,
                                UserIdentifier = new Abp.UserIdentifier(tenantId, userId),
                                ImportConfigurationId = ic.Id,
                                FileName = ic.SourceFileName,
                                SourceDirectory = sourceDirectory,
                                BackupDirectory = backupDirectory
                            };
                        }
                        finally
                        {
                            // Commits even when the lookup or the file check throws; EnqueueJob is
                            // then skipped.
                            uow.Complete();
                        }

                        this.EnqueueJob(args);
                    }
                }
            }
            catch (ValidationException e)
            {
                // A missing configuration cannot recover by itself, so the recurring job is
                // removed by its id to stop future runs, and the user receives an error
                // notification.
                Logger.Error($"{logPrefix} - TenantId = {tenantId} - ValidationException", e);

                Logger.Error($"{logPrefix} - TenantId = {tenantId} - Removing recurring job");
                // RemoveIfExists does nothing when the job is already gone.
                new RecurringJobManager().RemoveIfExists(jobId);

                SendNotificationAsync
                (
                    "DataImportService.LaunchImportProcess.ValidationException",
                    new Abp.UserIdentifier(tenantId, userId),
                    message: e.Message,
                    severity: NotificationSeverity.Error
                ).Wait();
            }
            catch (PeltafenComplianceException e)
            {
                // Other application errors, such as the missing source file reported by
                // EnsureFileExists, only warn the user; the recurring job stays scheduled, so the
                // next run tries again.
                Logger.Warn($"{logPrefix} - TenantId = {tenantId} - PeltafenComplianceException", e);

                SendNotificationAsync
                (
                    "DataImportService.LaunchImportProcess.PeltafenComplianceException",
                    new Abp.UserIdentifier(tenantId, userId),
                    message: e.Message,
                    severity: NotificationSeverity.Warn
                ).Wait();
            }
            finally
            {
                Logger.Info($"DataImportService - LaunchImportProcess - End");
            }
        }

        /// <summary>
        /// Creates, updates or removes the recurring import for a configuration according to its
        /// stored schedule; it is static, so callers need no launcher instance.
        /// </summary>
        public static void ScheduleJob(int tenantId, long userId, ImportConfiguration ic)
        {
            if (tenantId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(tenantId));
            }

            if (userId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(userId));
            }

            if (ic == null)
            {
                throw new ArgumentNullException(nameof(ic));
            }

            // Recurring job ids NEED to be unique (it's used as the primary key).
            var recurringJobId = ComputeRecurrentJobId(tenantId, ic);
            
            var jobsManager = new RecurringJobManager();

            var jsonOptions = new System.Text.Json.JsonSerializerOptions();
            // Enum members in the schedule JSON are read by name through JsonStringEnumConverter.
            jsonOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());

            // Empty schedule text gives null, and so does a deserialized object that does not
            // implement ISchedule, through the as cast.
            var scheduleConf = ic.SerializedScheduleConfiguration.IsPresent() ? 
                               System.Text.Json.JsonSerializer.Deserialize<ScheduleBase>(ic.SerializedScheduleConfiguration, jsonOptions) as ISchedule : null;

            // A null or inactive schedule falls through to RemoveIfExists, so turning a schedule
            // off clears any job registered earlier.
            if (scheduleConf != null && scheduleConf.IsActive)
            {
                // AddOrUpdate with an existing id replaces the previous cron and arguments.
                // Hangfire stores the call with tenantId, userId, ic.Id and recurringJobId as
                // arguments and, at each cron occurrence, resolves an ImportServiceJobLauncher to
                // run LaunchImportProcess with them.
                jobsManager.AddOrUpdate<ImportServiceJobLauncher>
                (
                    recurringJobId,
                    l => l.LaunchImportProcess(tenantId, userId, ic.Id, recurringJobId),
                    cronExpression: scheduleConf.ToCronExpression()
                );
            }
            else
            {
                jobsManager.RemoveIfExists(recurringJobId);
            }
        }

        /// <summary>
        /// Removes the recurring job for a configuration. The id is built as in ScheduleJob:
        /// configuration 42 of tenant 7 gives "Data.ImportConfiguration:42@7".
        /// </summary>
        public static void UnscheduleJob(int tenantId, ImportConfiguration ic)
        {
            if (tenantId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(tenantId));
            }

            if (ic == null)
            {
                throw new ArgumentNullException(nameof(ic));
            }

            // Recurring job ids NEED to be unique (it's used as the primary key).

            var recurringJobId = ComputeRecurrentJobId(tenantId, ic);

            var jobsManager = new RecurringJobManager();
            jobsManager.RemoveIfExists(recurringJobId);
        }

        /// <summary>
        /// Throws PeltafenComplianceException with the localized message formatted with the file
        /// name when the file is absent; LaunchImportProcess turns it into a warning notification.
        /// </summary>
        private void EnsureFileExists(string directory, string fileName)
        {
            var file = Path.Combine(directory, fileName);

            if (!File.Exists(file))
            {
                throw new PeltafenComplianceException(string.Format(this.L("ImportServiceJobLauncher.Val.FileNotFound"), fileName));
            }
        }


        private ImportConfiguration GetConfiguration(ComplianceDbContext dbcntx, int tenantId, long id)
        {
            // Read without change tracking and matched on both tenant id and id, so a
            // configuration owned by another tenant counts as not found.
            var ic = dbcntx.ImportConfiguration.AsNoTracking()
                           .FirstOrDefault(x => x.TenantId == tenantId && x.Id == id);

            if (ic == null)
            {
                // The thrown message appends the requested id to the localized text.
                throw new ValidationException($"{L("ImportServiceJobLauncher.Val.ConfigNotFound")} Id: {id}.");
            }

            return ic;
        }
    }
}
