/*
 * Defines two abstract service bases for the compliance data layer, with dependencies supplied
 * through settable properties instead of constructors. DataServices guards each dependency with a
 * getter that throws AbpException while it is unset, and keeps one SqlServerApi cached for the
 * tenant it was last asked about. The host connection string is resolved first; for a positive
 * tenant id the tenant's encrypted connection string is read from AbpTenants and, when present,
 * decrypted and used in place of the host connection. Asking for another tenant, or disposing,
 * throws away the cached instance. RepositoryServices exposes unguarded properties and leaves
 * repository metadata lookups to subclasses.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Abp;
using Abp.Authorization.Users;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Abp.Domain.Uow;
using Abp.Extensions;
using Abp.Localization;
using Abp.Runtime;
using Abp.Threading;
using Castle.Core.Logging;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using Peltafen.Compliance.Data.DynamicForms;
using Peltafen.Compliance.Data.Query;
using Abp.MultiTenancy;
using Abp.Data;
using Abp.Runtime.Security;
using System.Security.Cryptography;

namespace Peltafen.Compliance.Data
{
    /// <summary>
    /// Subclasses get data access only through GetSqlServerApi and put their write logic in Upsert;
    /// each dependency must be assigned before its getter is read.
    /// </summary>
    public abstract class DataServices : IDataServices, IDisposable, ITransientDependency
    {
        public string LocalizationSourceName { get; set; } = "Data";

        /// <summary>
        /// Tenant id the cached _sqlServerApi was built for; it only has meaning while
        /// _sqlServerApi is not null.
        /// </summary>
        private int? _connectionTenantId = null;
        private SqlServerApi _sqlServerApi = null;
        private IDbPerTenantConnectionStringResolver _connectionStringResolver = null;

        /// <summary>
        /// Reading this before it is assigned throws instead of returning null, so a missing
        /// injection shows up at first use rather than as a null reference deeper in the code.
        /// </summary>
        public IDbPerTenantConnectionStringResolver ConnectionStringResolver
        {
            get { if (_connectionStringResolver == null) throw new AbpException("Must set ConnectionStringResolver before use it."); return _connectionStringResolver; }
            set { _connectionStringResolver = value; }
        }

        private IDynamicFormHelpers _dynamicFormHelpers = null;

        public IDynamicFormHelpers DynamicFormHelpers
        {
            get { if (_dynamicFormHelpers == null) throw new AbpException("Must set DynamicFormHelpers before use it."); return _dynamicFormHelpers; }
            set { _dynamicFormHelpers = value; }
        }

        private ILocalizationManager _localizationManager = null;

        public ILocalizationManager LocalizationManager
        {
            get { if (_localizationManager == null) throw new AbpException("Must set LocalizationManager before user it."); return _localizationManager; }
            set { _localizationManager = value; }
        }

        ILogger _logger = null;

        /// <summary>
        /// Reference to the logger.
        /// </summary>
        public ILogger Logger
        {
            get { if (_logger == null) throw new AbpException("Must set Logger before user it."); return _logger; }
            set { _logger = value; }
        }

        private ISettingManager _settingManager = null;
        public ISettingManager SettingManager
        {
            get { if (_settingManager == null) throw new AbpException("Must set SettingManager before use it."); return _settingManager; }
            set { _settingManager = value; }
        }

        private IUnitOfWorkManager _unitOfWorkManager = null;
        public IUnitOfWorkManager UnitOfWorkManager
        {
            get { if (_unitOfWorkManager == null) throw new AbpException("Must set UnitOfWorkManager before use it."); return _unitOfWorkManager; }
            set { _unitOfWorkManager = value; }
        }

        public abstract void Upsert(int? tenantId, long? userId, IDataModel model, string executionId, string data);

        /// <summary>
        /// Releases the cached SqlServerApi; the instance can still be used after this, since the
        /// next GetSqlServerApi call builds a new one.
        /// </summary>
        public void Dispose()
        {
            ResetSqlServerApi();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Reuses the cached instance only for the same tenant id: calls for tenant 5 and then 5
        /// share one instance, and a call for 7 disposes it and builds a new one. A null or zero
        /// tenant id skips the tenant lookup and ends up on the host connection.
        /// </summary>
        protected SqlServerApi GetSqlServerApi(int? tenantId)
        {
            string encryptedConnectionString = null;
            if (_sqlServerApi == null || _connectionTenantId != tenantId)
            {
                ResetSqlServerApi();

                // The host connection string is always resolved first, because the tenant table is
                // read through it.
                var nameOrConnectionString = ConnectionStringResolver.GetNameOrConnectionString(new ConnectionStringResolveArgs(MultiTenancySides.Host));
                if (string.IsNullOrWhiteSpace(nameOrConnectionString))
                    throw new Exception("Configuration file should contain a connection string named 'Default'");

                var connection = new SqlConnection(ConnectionStringHelper.GetConnectionString(nameOrConnectionString));
                // Only positive ids are looked up, so zero and negative ids behave like the host.
                if (tenantId.HasValue && tenantId.Value > 0)
                {
                    using(var command = connection.CreateCommand())
                    {
                        try
                        {
                            connection.Open();
                            command.CommandType = CommandType.Text;
                            command.CommandText = "select [ConnectionString] from [dbo].[AbpTenants] where [Id] = @p_Id_0";
                            command.Parameters.Add(new SqlParameter("@p_Id_0", SqlDbType.Int) { Value = tenantId });
                            var scalar = command.ExecuteScalar();
                            command.Connection = null;
                            // Both a missing row and a NULL column give null, which keeps the host
                            // connection.
                            encryptedConnectionString = scalar != null && scalar != DBNull.Value ? Convert.ToString(scalar) : null;
                        }
                        finally
                        {
                            connection.Close();
                        }
                    }
                    
                    // The host connection is disposed here because only the decrypted tenant
                    // connection is passed on to SqlServerApi.
                    if (encryptedConnectionString.IsPresent())
                    {
                        connection.Dispose();
                        connection = new SqlConnection(SimpleStringCipher.Instance.Decrypt(encryptedConnectionString));
                    }
                }
                // The tenant id is stored together with the new instance so the cache check can
                // compare it on the next call.
                _sqlServerApi = new SqlServerApi(connection);
                _connectionTenantId = tenantId;
            }
            return _sqlServerApi;
        }

        /// <summary>
        /// Gets localized string for given key name and current language.
        /// </summary>
        /// <param name="name">Key name</param>
        /// <returns>Localized string</returns>
        public string L(string name, params object[] args)
        {
            // Looks the template up with the single-argument overload and then fills its
            // placeholders, so a template "{0} of {1}" with 3 and 10 gives "3 of 10".
            return string.Format(L(name), args);
        }

        public string L(string name)
        {
            return LocalizationManager.GetString(LocalizationSourceName, name);
        }

        /// <summary>
        /// Clears both fields together, so a reset is never left holding a tenant id for an
        /// instance that is gone.
        /// </summary>
        private void ResetSqlServerApi()
        {
            if (_sqlServerApi != null) _sqlServerApi.Dispose();
            _sqlServerApi = null;
            _connectionTenantId = null;
        }
    }


    /// <summary>
    /// Unlike DataServices, these properties have no guard, so an unassigned LocalizationManager
    /// fails with a null reference inside L.
    /// </summary>
    public abstract class RepositoryServices : IRepositoryServices, ITransientDependency
    {
        public string LocalizationSourceName { get; set; } = "Compliance";

        public IDynamicFormHelpers DynamicFormHelpers { get; set; }
        public ILocalizationManager LocalizationManager { get; set; }
        public ISettingManager SettingManager { get; set; }

        protected string L(string name)
        {
            return LocalizationManager.GetString(LocalizationSourceName, name);
        }
        
        public abstract Type GetRepositoryDataServiceType(string repositoryName);
        public abstract Task<bool> DoesServiceRepositoryAsync(int? tenantId, string repositoryName);
        public abstract Task<IEnumerable<RepositoryColumnOptions>> GetColumnsOptionsAsync(int? tenantId, string repositoryName);
    }
}
