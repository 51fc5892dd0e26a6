/*
 * Starts agent background jobs and supports them with tenant, user, directory and notification
 * helpers. EnqueueJob hands typed arguments to the ABP background job manager with a five-second
 * delay, then records the enqueued state for the arguments' tenant and execution id through the
 * status service. Collaborators are supplied through settable properties. Seven of them throw an
 * AbpException if read before being set, while LocalizationManager, Logger and SettingManager
 * return whatever was assigned, possibly null. Inheritors must assign the collaborators a helper
 * needs before calling it.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Abp;
using Abp.BackgroundJobs;
using Abp.Configuration;
using Abp.Domain.Uow;
using Abp.Localization;
using Abp.MultiTenancy;
using Abp.Net.Mail;
using Abp.Threading;
using Abp.Notifications;
using Abp.UI;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.MultiTenancy;

namespace Peltafen.Compliance.Agent
{
    public abstract class AgentJobLauncherBase
    {
        #region FIELDS

        /// <summary>
        /// Backing fields stay null until their property setter runs, and the guarding getters turn
        /// a null into an AbpException naming the missing collaborator.
        /// </summary>
        private IBackgroundJobManager _backgroundJobManager = null;
        private IEmailSender _emailSender = null;
        private INotificationPublisher _notificationPublisher = null;
        private TaskStatusService _statusService = null;
        private TenantManager _tenantManager = null;
        private IUnitOfWorkManager _unitOfWorkManager = null;
        private UserManager _userManager = null;

        #endregion FIELDS

        #region PROPERTIES

        public IBackgroundJobManager BackgroundJobManager
        {
            get
            {
                if (_backgroundJobManager == null)
                {
                    throw new AbpException("Must set BackgroundJobManager before use it.");
                }

                return _backgroundJobManager;
            }

            set
            {
                _backgroundJobManager = value;
            }
        }

        public IEmailSender EMailSender
        {
            get
            {
                if (_emailSender == null)
                {
                    throw new AbpException("Must set EMailsender before use it.");
                }

                return _emailSender;
            }

            set
            {
                _emailSender = value;
            }
        }

        /// <summary>
        /// Plain auto-property with no guard. L, GetImportServiceDirectories, GetTenant and
        /// SendNotificationAsync dereference it directly, so it must be assigned before any of them
        /// runs.
        /// </summary>
        public ILocalizationManager LocalizationManager { get; set; }

        /// <summary>
        /// Only L uses this source, with "Agent" as the default. The protected setter lets derived
        /// launchers point L at their own source.
        /// </summary>
        protected string LocalizationSourceName { get; set; } = "Agent";

        public Castle.Core.Logging.ILogger Logger { get; set; }

        public INotificationPublisher NotificationPublisher
        {
            get
            {
                if (_notificationPublisher == null)
                {
                    throw new AbpException("Must set NotificationPublisher before use it.");
                }

                return _notificationPublisher;
            }

            set
            {
                _notificationPublisher = value;
            }
        }

        /// <summary>
        /// There is no guard here, and GetImportServiceDirectories reads it directly to fetch both
        /// directory roots.
        /// </summary>
        public ISettingManager SettingManager { get; set; } = null;

        public TaskStatusService StatusService
        {
            get
            {
                if (_statusService == null)
                    throw new AbpException("Must set StatusService before use it.");

                return _statusService;
            }

            set
            {
                _statusService = value;
            }
        }

        public TenantManager TenantManager
        {
            get
            {
                if (_tenantManager == null)
                {
                    throw new AbpException("Must set TenantManager before use it.");
                }

                return _tenantManager;
            }

            set
            {
                _tenantManager = value;
            }
        }

        public IUnitOfWorkManager UnitOfWorkManager
        {
            get
            {
                if (_unitOfWorkManager == null)
                {
                    throw new AbpException("Must set UnitOfWorkManager before use it.");
                }

                return _unitOfWorkManager;
            }

            set
            {
                _unitOfWorkManager = value;
            }
        }

        public UserManager UserManager
        {
            get
            {
                if (_userManager == null)
                {
                    throw new AbpException("Must set UserManager before use it.");
                }

                return _userManager;
            }

            set
            {
                _userManager = value;
            }
        }

        #endregion PROPERTIES

        #region METHODS

        /// <summary>
        /// Resolves the key against LocalizationSourceName. The other helpers here pass explicit
        /// "Data" or "Globals" sources to LocalizationManager instead.
        /// </summary>
        protected virtual string L(string name)
        {
            return LocalizationManager.GetString(LocalizationSourceName, name);
        }

        /// <summary>
        /// The IJobArgs constraint supplies the TenantId and ExecutionId used for the status
        /// record. Null arguments are rejected before anything is logged or queued.
        /// </summary>
        protected void EnqueueJob<TJob, TArgs>(TArgs args)
            where TJob : IBackgroundJobBase<TArgs>
            where TArgs : IJobArgs
        {
            if (args == null)
                throw new ArgumentNullException(nameof(args));

            Logger.Info($"{typeof(TJob).Name} - Enqueueing job: {JsonSerializer.Serialize(args)}.");
            // Each job is queued with Normal priority and set to run no earlier than five seconds
            // after it is enqueued.
            var delay = TimeSpan.FromSeconds(5);
            // The returned job id is what the status record stores, linking the execution id to
            // the queued job.
            var jobId = BackgroundJobManager.Enqueue<TJob, TArgs>(args, BackgroundJobPriority.Normal, delay);

            // The enqueued status is stored before EnqueueJob returns, and a failure there reaches
            // the caller.
            AsyncHelper.RunSync(() => StatusService.SetExecutionEnqueuedAsync(args.TenantId, args.ExecutionId, jobId));
        }

        /// <summary>
        /// Runs the synchronous EnqueueJob, including its blocking status write, on the calling
        /// thread, then returns an already completed task. Any exception from EnqueueJob is thrown
        /// directly to the caller rather than being carried in the returned task.
        /// </summary>
        protected Task EnqueueJobAsync<TJob, TArgs>(TArgs args)
            where TJob : IBackgroundJobBase<TArgs>
            where TArgs : IJobArgs
        {
            EnqueueJob<TJob, TArgs>(args);

            return Task.FromResult(0);
        }

        /// <summary>
        /// Obtiene los directorios de trabajo para el tenant indicado. Si el tenant no tiene un directorio
        /// origen este se crea.
        /// La cadena de respaldo es opcional, si el directorio no existe se establece null.
        /// </summary>
        /// <param name="tenant">Tenant</param>
        /// <param name="sourceDirectory">Directorio donde recibe los archivos a importar.</param>
        /// <param name="backupDirectory">Directorio donde se enviaria la copia de los archivos ya importados.</param>
        protected void GetImportServiceDirectories(Tenant tenant, out string sourceDirectory, out string backupDirectory)
        {
            // Both roots are application-level settings, so all tenants share them and each tenant
            // gets its own subfolder below them.
            sourceDirectory = SettingManager.GetSettingValueForApplication("Data.ImportServiceSourceRootDirectory");
            backupDirectory = SettingManager.GetSettingValueForApplication("DataImportServiceBackupRootDirectory");

            // The source root is required. A blank setting, or a root that does not exist on disk,
            // stops the method with a localized ValidationException before any tenant folder is
            // touched.
            if (string.IsNullOrWhiteSpace(sourceDirectory))
            {
                throw new ValidationException(LocalizationManager.GetString("Data", "ImportService.Notif.SourceRootDir.NotConfigured"));
            }

            if (!Directory.Exists(sourceDirectory))
            {
                throw new ValidationException(LocalizationManager.GetString("Data", "ImportService.Notif.SourceRootDir.NotExists"));
            }


            // Ajustar los directorios para que considere el subdirectorio del tenant

            sourceDirectory = Path.Combine(sourceDirectory, tenant.TenancyName);
            // For example, root "D:\Import" and tenancy name "t1" give "D:\Import\t1", which is
            // created on first use. If creation fails, the error is logged and reported with the
            // same "not exists" message used for a missing root.
            if (!Directory.Exists(sourceDirectory))
            {
                try
                {
                    Directory.CreateDirectory(sourceDirectory);
                }
                catch (Exception error)
                {
                    this.Logger.Error("Error creating tenant source directory.", error);
                    throw new ValidationException(LocalizationManager.GetString("Data", "ImportService.Notif.SourceRootDir.NotExists"));
                }

            }


            //Si no hay directorio de respaldo del tenant intentar su creación
            if (backupDirectory.IsPresent() == true)
            {
                // This check runs only when the backup setting has a value, since a blank setting
                // is returned unchanged. If the root is missing, or the tenant subfolder cannot be
                // created, the result becomes null, so callers must treat null as "no backup".
                if (Directory.Exists(backupDirectory))
                {
                    backupDirectory = Path.Combine(backupDirectory, tenant.TenancyName);

                    if (!Directory.Exists(backupDirectory))
                    {
                        try
                        {
                            Directory.CreateDirectory(backupDirectory);
                        }
                        catch (Exception error)
                        {
                            this.Logger.Error("Error al crear directorio de respaldo.", error);
                            // A failure to create the tenant backup folder is logged and
                            // downgraded to "no backup" instead of failing the call.
                            backupDirectory = null;
                        }
                    }
                }
                else
                {
                    backupDirectory = null;
                }
            }
        }

        /// <summary>
        /// Obtiene los directorios de trabajo para el tenant indicado. Si el tenant no tiene un directorio
        /// origen este se crea.
        /// La cadena de respaldo es opcional, si el directorio no existe se establece null.
        /// </summary>
        /// <param name="tenantId">Identificación del tenant</param>
        /// <param name="sourceDirectory">Directorio donde recibe los archivos a importar.</param>
        /// <param name="backupDirectory">Directorio donde se enviaria la copia de los archivos ya importados.</param>
        protected void GetImportServiceDirectories(int tenantId, out string sourceDirectory, out string backupDirectory)
        {
            // The tenant is resolved first, so an unknown id fails with GetTenant's
            // ValidationException before any setting is read.
            var tenant = GetTenant(tenantId);
            GetImportServiceDirectories(tenant, out sourceDirectory, out backupDirectory);
        }

        /// <summary>
        /// Wraps the lookup in its own unit of work. The finally block completes that unit on both
        /// the found and the not-found path before the using block disposes it.
        /// </summary>
        protected Tenant GetTenant(int tenantId)
        {
            using (var uow = UnitOfWorkManager.Begin())
            {
                try
                {
                    var tnt = TenantManager.FindById(tenantId);

                    if (tnt == null)
                    {
                        var notfound = LocalizationManager.GetString("Globals", "Msg.TenantNotFound");
                        throw new ValidationException($"{notfound} - Id: {tenantId}.");
                    }
                    return tnt;
                }
                finally
                {
                    uow?.Complete();
                }
            }
        }

        /// <summary>
        /// Retorna el objeto User indicado.
        /// </summary>
        /// <param name="userIdentifier">Identifica al usuario</param>
        /// <returns></returns>
        public virtual User GetUser(UserIdentifier userIdentifier)
        {
            if (userIdentifier == null)
            {
                throw new ArgumentNullException(nameof(userIdentifier));
            }

            return UserManager.GetUser(userIdentifier);
        }

        /// <summary>
        /// Opens a unit of work switched to the user's tenant, so publishing and the user lookup
        /// run in that tenant's scope. It publishes an in-app message notification addressed only
        /// to this user, then emails the same text if the user has an address.
        /// </summary>
        protected async Task SendNotificationAsync(string notificationName, UserIdentifier user, string message, NotificationSeverity severity = NotificationSeverity.Info)
        {
            using var uow = UnitOfWorkManager.Begin();
            using var uowt = UnitOfWorkManager.Current.SetTenantId(user.TenantId);

            // The severity defaults to Info, and the message is wrapped in a
            // MessageNotificationData for the publisher.
            await _notificationPublisher.PublishAsync(
                    notificationName, new MessageNotificationData(message),
                    severity: severity,
                    userIds: new[] { user });

            // Enviar el mensaje al usuario que regitró la petición, si tiene configurado un mail.

            var usr = this.GetUser(user);
            if (usr != null && usr.EmailAddress.IsPresent())
            {
                var asunto = LocalizationManager.GetString("Globals", "Notification");
                try
                {
                    // The mail uses the localized "Notification" text as its subject and is sent
                    // with the message as an HTML body.
                    await EMailSender.SendAsync(usr.EmailAddress, asunto, message, true);
                }
                catch (Exception e)
                {
                    // Mail failures are only logged, so a broken mail setup never undoes the
                    // in-app notification or skips completing the unit of work.
                    this.Logger.Error("SendNotificationAsync - Error al enviar notificación por mail", e);
                }
            }
            // The unit is completed only after the email attempt. An exception thrown while
            // publishing or looking up the user skips this line, leaving the unit disposed without
            // completion.
            await uow.CompleteAsync();
        }

        #endregion METHODS
    }
}
