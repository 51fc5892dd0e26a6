using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Abp;
using Abp.BackgroundJobs;
using Abp.Data;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.EntityFrameworkCore.Uow;
using Abp.Localization;
using Abp.Logging;
using Abp.MultiTenancy;
using Abp.Net.Mail;
using Abp.Runtime.Security;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.Notifications;
using Peltafen.Compliance.Notifications.Dto;
using Peltafen.Compliance.Url;

namespace Peltafen.Compliance.Agent
{
    /// <summary>
    /// Base for a tenant's asynchronous background job. The protected fields are read by every
    /// TaskLogger overload, so a job should fill _tenantId and _executionId before it logs.
    /// </summary>
    public abstract class AgentAsyncBackgroundJobBase<TArgs> : AsyncBackgroundJob<TArgs>
    {
        #region FIELDS

        protected string _executionId = null;
        protected int _tenantId = 0;
        protected Tenant _tenant;
        protected Abp.UserIdentifier _userIdentifier = null;

        private IDbPerTenantConnectionStringResolver _connectionStringResolver = null;
        private IDbContextProvider<ComplianceDbContext> _dbContextProvider = null;
        private IEmailSender _emailSender = null;
        private TaskStatusService _statusService = null;
        private UserManager _userManager = null;
        private IWebUrlService _webUrlService = null;

        #endregion FIELDS

        #region PROPERTIES

        /// <summary>
        /// Each dependency property throws AbpException when read before being set, so a missing
        /// injection fails at first use with a named message rather than a NullReferenceException.
        /// </summary>
        public IDbPerTenantConnectionStringResolver ConnectionStringResolver
        {
            get
            {
                if (_connectionStringResolver == null)
                {
                    throw new AbpException("Must set ConnectionStringResolver before use it.");
                }

                return _connectionStringResolver;
            }

            set
            {
                _connectionStringResolver = value;
            }
        }

        public IDbContextProvider<ComplianceDbContext> DbContextProvider
        {
            get
            {
                if (_dbContextProvider == null)
                {
                    throw new AbpException("Must set DbContextProvider before use it.");
                }

                return _dbContextProvider;
            }

            set
            {
                _dbContextProvider = value;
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

        public IWebUrlService WebUrlService
        {
            get
            {
                if (_webUrlService == null)
                {
                    throw new AbpException("Must set WebUrlService before use it.");
                }

                return _webUrlService;
            }

            set
            {
                _webUrlService = value;
            }
        }

        #endregion PROPERTIES

        #region METHODS

        /// <summary>
        /// Rounds up, so any progress shows at least one percent: 1 of 3 gives 33.33, reported as
        /// 34. A total of zero throws DivideByZeroException, because the division is done in
        /// decimal.
        /// </summary>
        protected int ComputePercentage(int current, int total) => Convert.ToInt32(Math.Ceiling(Convert.ToDecimal(current) / Convert.ToDecimal(total) * 100));

        /// <summary>
        /// Failures reported as StatusCodeException or PeltafenComplianceException are logged and
        /// swallowed, so a lost notification never fails the job. Any other exception still
        /// propagates.
        /// </summary>
        public virtual async Task DispatchNotificationAsync(Tenant tenant, WorkerNotificationData notification)
        {
            if (notification == null)
            {
                throw new ArgumentNullException(nameof(notification));
            }

            // A null tenant sends the notification to the root address for "host".
            var client = new InternalNotificationClient(
                new Uri(WebUrlService.GetServerRootAddress(tenant?.TenancyName ?? "host")),
                Logger);

            try
            {
                await client.SendNotificationAsync(notification);
            }
            catch (Errors.StatusCodeException exception)
            {
                TaskLogger($"DispatchNotification failed with StatusCodeException - Notification: {notification.SerializeToJson()}",
                    exception,
                    LogSeverity.Error);
            }
            catch (Errors.PeltafenComplianceException exception)
            {
                TaskLogger($"DispatchNotification failed with PeltafenComplianceException - Notification: {notification.SerializeToJson()}",
                    exception,
                    LogSeverity.Error);
            }
        }

        /// <summary>
        /// Retorna la cadena de conección al tenant, considerando el connectionstring si lo tiene,
        /// de otra manera devuelve la cadena de conexión de la base de datos de compliance.
        /// </summary>
        /// <param name="tenant"></param>
        /// <returns></returns>
        public virtual string GetConnectionString(Tenant tenant)
        {
            if (tenant == null)
                throw new ArgumentNullException(nameof(tenant));

            // A tenant with its own stored connection string keeps it encrypted, so it is
            // decrypted before use. Tenants without one share the host database.
            if (tenant.ConnectionString.IsPresent())
            {
                return SimpleStringCipher.Instance.Decrypt(tenant.ConnectionString);
            }

            // GetConnectionString, GetDbConnection and GetDbContext repeat the same resolution
            // order. A change to one should be made in all three.
            var connectionString = ConnectionStringResolver.GetNameOrConnectionString(
                new ConnectionStringResolveArgs(MultiTenancySides.Host));

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new Exception("Configuration file should contain a connection string named 'Default'");
            }

            return ConnectionStringHelper.GetConnectionString(connectionString);
        }

        /// <summary>
        /// Retorna la conexión al tenant, considerando el connectionstring si lo tiene,
        /// de otra manera devuelve la conexión a la base de datos de compliance.
        /// </summary>
        /// <param name="tenant"></param>
        /// <returns></returns>
        public virtual SqlConnection GetDbConnection(Tenant tenant)
        {
            if (tenant == null)
                throw new ArgumentNullException(nameof(tenant));

            if (tenant.ConnectionString.IsPresent())
            {
                // The caller owns the returned connection and must open and dispose it.
                return new SqlConnection(SimpleStringCipher.Instance.Decrypt(tenant.ConnectionString));
            }

            var connectionString = ConnectionStringResolver.GetNameOrConnectionString(
                new ConnectionStringResolveArgs(MultiTenancySides.Host));

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new Exception("Configuration file should contain a connection string named 'Default'");
            }

            return new SqlConnection(ConnectionStringHelper.GetConnectionString(connectionString));
        }

        /// <summary>
        /// Retorna el contexto de base de datos del tenant, considerando el connectionstring si lo tiene,
        /// de otra manera devuelve el contexto de base de datos de compliance.
        /// </summary>
        /// <param name="tenant"></param>
        /// <returns></returns>
        public virtual ComplianceDbContext GetDbContext(Tenant tenant)
        {
            if (tenant == null)
                throw new ArgumentNullException(nameof(tenant));

            string connectionString;

            // The context is built outside the unit of work, so the caller must dispose it.
            if (tenant.ConnectionString.IsPresent())
            {
                connectionString = SimpleStringCipher.Instance.Decrypt(tenant.ConnectionString);
                var optionsBuilder = new DbContextOptionsBuilder<ComplianceDbContext>();
                ComplianceDbContextConfigurer.Configure(optionsBuilder, connectionString);
                return new ComplianceDbContext(optionsBuilder.Options);
            }

            var connectionStringName = ConnectionStringResolver.GetNameOrConnectionString(
                new ConnectionStringResolveArgs(MultiTenancySides.Host));

            if (string.IsNullOrWhiteSpace(connectionStringName))
            {
                throw new Exception("Configuration file should contain a connection string named 'Default'");
            }

            connectionString = ConnectionStringHelper.GetConnectionString(connectionStringName);
            var dboptionsBuilder = new DbContextOptionsBuilder<ComplianceDbContext>();
            ComplianceDbContextConfigurer.Configure(dboptionsBuilder, connectionString);
            return new ComplianceDbContext(dboptionsBuilder.Options);
        }

        /// <summary>
        /// Devuelve la entidad Tenant con la id indicada.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public virtual Tenant GetTenant(int id)
        {
            // The tenant filter is cleared so the Tenants table can be read from the host side
            // whatever tenant is current.
            using (var uow = UnitOfWorkManager.Begin())
            using (UnitOfWorkManager.Current.SetTenantId(null))
            using (var db = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
            {
                try
                {
                    // Only an active and not deleted tenant is returned. Otherwise this throws
                    // instead of returning null.
                    var tenant = db.Tenants.AsNoTracking().FirstOrDefault(x => x.Id == id && x.IsActive && !x.IsDeleted);

                    if (tenant == null)
                    {
                        throw new InvalidOperationException($"Tenant {id} not found, it might be inactive or deleted!");
                    }

                    return tenant;
                }
                finally
                {
                    // Complete runs in finally, so the read-only unit of work also completes when
                    // the tenant is not found.
                    uow.Complete();
                }
            }
        }

        /// <summary>
        /// Acceso a metodo de LocalizationManager.GetString
        /// </summary>
        /// <param name="sourceName">Nombre de la fuente de traducción</param>
        /// <param name="name">Nombre a ser traución</param>
        /// <returns></returns>
        protected string LS(string sourceName, string name)
        {
            return LocalizationManager.GetString(sourceName, name);
        }

        /// <summary>
        /// Retorna el objeto User indicado.
        /// </summary>
        /// <param name="userIdentifier">Identifica al usuario</param>
        /// <returns></returns>
        public virtual User GetUser(Abp.UserIdentifier userIdentifier)
        {
            if (userIdentifier == null)
            {
                throw new ArgumentNullException(nameof(userIdentifier));
            }

            return UserManager.GetUser(userIdentifier);
        }

        /// <summary>
        /// Registra el mensaje ya sea en pantalla y log, el mensaje se complementa con el identificado interno de ejecución de la tarea
        /// así como el atributo de nivel de error.
        /// </summary>
        /// <param name="message">Mensaje a registrar</param>
        /// <param name="severity">Nivel de severidad</param>
        public virtual void TaskLogger(string message, LogSeverity severity = LogSeverity.Debug)
        {
            // Blank messages are dropped. Newlines are flattened so each entry stays on one log
            // line, prefixed with a right-aligned tenant id and a left-aligned execution id padded
            // to 50.
            if (string.IsNullOrWhiteSpace(message))
                return;

            var msg = message.Replace(Environment.NewLine, " ");

            Logger.Log(severity, $"[{_tenantId,5}][{_executionId,-50}] - {msg}");
        }

        /// <summary>
        /// Registra el comando SQL ya sea en pantalla y log, el mensaje se complementa con la sentencia del comando
        /// </summary>
        /// <param name="command">Mensaje a registrar</param>
        /// <param name="severity">Nivel de severidad</param>
        public virtual void TaskLogger(IDbCommand command, string message, LogSeverity severity = LogSeverity.Debug)
        {
            if (string.IsNullOrWhiteSpace(message) || command == null)
                return;

            // Checked before building the text, so the command and its parameters are only
            // formatted when the level is enabled.
            if ((severity == LogSeverity.Debug && !Logger.IsDebugEnabled) ||
                (severity == LogSeverity.Error && !Logger.IsErrorEnabled) ||
                (severity == LogSeverity.Fatal && !Logger.IsFatalEnabled) ||
                (severity == LogSeverity.Info && !Logger.IsInfoEnabled) ||
                (severity == LogSeverity.Warn && !Logger.IsWarnEnabled))
            {
                return;
            }

            StringBuilder msg = new StringBuilder(1024);
            msg.AppendLine(message);
            msg.Append("  CommandText: ");
            msg.Append(command.CommandText);
            // Every parameter is cast to SqlParameter, so a command holding another provider's
            // parameters throws InvalidCastException here. Parameter values are written as plain
            // text.
            foreach (SqlParameter parameter in command.Parameters)
            {
                msg.AppendLine();
                msg.Append($"    Parameter: {parameter.ParameterName} {parameter.SqlDbType} Value = {parameter.Value} ;");
            }


            Logger.Log(severity, $"[{_tenantId,5}][{_executionId,-50}] - {msg}");
        }

        /// <summary>
        /// Registra el mensaje ya sea en pantalla y log, el mensaje se complementa con el identificado interno de ejecución de la tarea
        /// así como el atributo de nivel de error.
        /// </summary>
        /// <param name="message">Mensaje a registrar</param>
        /// <param name="exception">Exepción controlada causa del mensaje</param>
        /// <param name="severity">Nivel de severidad</param>
        public virtual void TaskLogger(string message, Exception exception, LogSeverity severity = LogSeverity.Error)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;

            var msg = message.Replace(Environment.NewLine, " ");

            Logger.Log(severity, $"[{_tenantId,5}][{_executionId,-50}] - {msg}", exception);
        }

        /// <summary>
        /// Registra presentacion inicial de la tarea.
        /// </summary>
        /// <param name="args">Argumentos de ejecución.</param>
        /// <param name="exectionId">Identificador de ejecución</param>
        /// <param name="taskName">Nombre de la tarea (background worker)</param>
        /// <param name="friendlyName">Nombre amigable de la tarea</param>
        /// <param name="description">Descripción de la tarea.</param>
        public virtual void WriteLogHeader(object args, string exectionId, string taskName, string friendlyName = "", string description = "")
        {
            Logger.Info(new string('=', 80));
            Logger.Info("BackgroundJob : " + taskName + " - " + this.GetType().FullName);
            Logger.Info("Execution Id  : " + exectionId);
            Logger.Info(new string('=', 80));
            // Args are serialized as object, so the runtime type's properties appear in the log
            // and not only those of the declared type.
            Logger.Info("Args: " + (args == null ? "null" : JsonSerializer.Serialize<object>(args)));
        }

        #endregion METHODS
    }
}
