/*
 * Periodically deletes expired binary objects from each tenant's database. A timer fires every 12
 * hours, and once at startup, calling DoWork, which runs the purge. The purge reads the tenant
 * list from the host side inside a unit of work. For each tenant it then opens a direct SQL Server
 * connection, using either the tenant's own encrypted connection string or the host's, and removes
 * expired rows in batches until a count query finds none. Errors are logged rather than rethrown,
 * so a failed run simply waits for the next tick.
 */
using System;
using System.Data.Common;
using System.Linq;
using Abp.Authorization.Users;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.EntityFrameworkCore.Uow;
using Abp.MultiTenancy;
using Abp.Threading.BackgroundWorkers;
using Abp.Threading.Timers;
using Castle.Core.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using System.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.MultiTenancy;
using Abp.Extensions;

namespace Peltafen.Compliance.Maintenance
{
    public class ComplianceMaintenanceWorker<TTenant, TUser> : PeriodicBackgroundWorkerBase
        where TTenant : AbpTenant<TUser>
        where TUser : AbpUserBase
    {
        /// <summary>
        /// Upper bound on rows removed by one DELETE statement; the loop repeats batches, so this
        /// caps statement size, not the total purged.
        /// </summary>
        private const int BatchSize = 1000;

        private readonly ILogger _logger;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IDbPerTenantConnectionStringResolver _connectionStringResolver;

        public ComplianceMaintenanceWorker(AbpTimer timer,
            ILogger logger,
            IUnitOfWorkManager unitOfWorkManager,
            IDbPerTenantConnectionStringResolver connectionStringResolver)
            : base(timer)
        {
            // 12 hours is 43,200,000 ms, which fits the int period; RunOnStart makes the first
            // purge happen at startup rather than after a full period.
            Timer.Period = TimeSpan.FromHours(12).TotalMilliseconds.To<int>();
            Timer.RunOnStart = true;
            _logger = logger;
            _unitOfWorkManager = unitOfWorkManager;
            _connectionStringResolver = connectionStringResolver;
        }

        protected override void DoWork()
        {
            PurgeExpiredBinaryObjects();
        }

        private SqlConnection GetDbConnection(string connectionString)
        {
            // A tenant's own connection string is stored encrypted, so it is decrypted here; an
            // empty value sends the tenant to the host database instead.
            if (connectionString.IsPresent())
            {
                return new SqlConnection(Abp.Runtime.Security.SimpleStringCipher.Instance.Decrypt(connectionString));
            }
            else
            {
                string nameOrConnectionString = _connectionStringResolver.GetNameOrConnectionString(new ConnectionStringResolveArgs(MultiTenancySides.Host));
                if (string.IsNullOrWhiteSpace(nameOrConnectionString))
                {
                    throw new Exception("Configuration file should contain a connection string named 'Default'");
                }
                // The resolved value may be a connection string name rather than the string
                // itself, so it is turned into the actual string before connecting.
                connectionString = Abp.Data.ConnectionStringHelper.GetConnectionString(nameOrConnectionString);
                return new SqlConnection(connectionString);
            }
        }

        private void PurgeExpiredBinaryObjects()
        {
            _logger.Info("PurgeExpiredBinaryObjects - START");
            try
            {
                // Cutoff is the last second of the previous day: a run at 10:00 gives 23:59:59 of
                // yesterday, so anything expiring today, or in yesterday's final second, is kept.
                DateTime expiredDatetime = Abp.Timing.Clock.Now.Date.AddSeconds(-1.0);
                using (var uow = _unitOfWorkManager.Begin())
                {
                    // Clearing the tenant switches to the host side, so the Tenants query returns
                    // every tenant instead of being filtered to one.
                    using (_unitOfWorkManager.Current.SetTenantId(null))
                    {
                        using (var context = _unitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                        {
                            // ToArray materializes the three needed columns before looping, so no
                            // reader stays open on this context while the per-tenant connections
                            // do the work.
                            var tenants = context.Tenants.AsNoTracking()
                                .Select(t => new
                                {
                                    t.Id,
                                    t.Name,
                                    t.ConnectionString
                                }).ToArray();
                            for (int idx = 0; idx < tenants.Length; idx++)
                            {
                                _logger.Info($"PurgeExpiredBinaryObjects - Processing tenant: {tenants[idx].Id} - {tenants[idx].Name}.");
                                // Each tenant gets its own connection, closed in the finally even
                                // when a command throws. An exception here other than a failed
                                // delete leaves the loop, so the outer catch logs it and later
                                // tenants wait for the next run.
                                using (SqlServerApi api = new SqlServerApi(GetDbConnection(tenants[idx].ConnectionString)))
                                {
                                    try
                                    {
                                        api.OpenConnection();
                                        using (DbCommand selectCommand = api.CreateCommand())
                                        {
                                            using (DbCommand deleteCommand = api.CreateCommand())
                                            {
                                                selectCommand.CommandText = @"SELECT COUNT(1) FROM [dbo].[AppBinaryObjects] 
                                                           WHERE [ExpireDate] IS NOT NULL
                                                             AND [ExpireDate] < @p_ExpireDate_0
                                                             AND [TenantId] = @p_TenantId_1";
                                                // Each command needs its own parameter objects,
                                                // because a SqlParameter can belong to only one
                                                // command's collection. The TenantId filter keeps a
                                                // shared database from losing other tenants' rows,
                                                // and rows with a null TenantId never match.
                                                selectCommand.Parameters.Add(new SqlParameter("@p_ExpireDate_0", System.Data.SqlDbType.DateTime2) { Value = expiredDatetime });
                                                selectCommand.Parameters.Add(new SqlParameter("@p_TenantId_1", System.Data.SqlDbType.Int) { Value = tenants[idx].Id });
                                                deleteCommand.CommandText = $@"DELETE TOP({BatchSize}) FROM [dbo].[AppBinaryObjects] 
                                                           WHERE [ExpireDate] IS NOT NULL
                                                             AND [ExpireDate] < @p_ExpireDate_0
                                                             AND [TenantId] = @p_TenantId_1";
                                                deleteCommand.Parameters.Add(new SqlParameter("@p_ExpireDate_0", System.Data.SqlDbType.DateTime2) { Value = expiredDatetime });
                                                deleteCommand.Parameters.Add(new SqlParameter("@p_TenantId_1", System.Data.SqlDbType.Int) { Value = tenants[idx].Id });
                                                // Count, then delete one batch, until none remain:
                                                // with 2,500 expired rows the counts read 2,500,
                                                // 1,500, 500 and 0, giving three deletes of 1,000,
                                                // 1,000 and 500.
                                                while (api.ExecuteCountStatement(selectCommand) > 0)
                                                {
                                                    Logger.WriteCommand(deleteCommand, $"Deleting dbo.AppBinaryObjects");
                                                    try { api.ExecuteNonQuery(deleteCommand); }
                                                    catch (Exception ex)
                                                    {
                                                        // Breaking out stops retrying the same rows after a
                                                        // failed delete; processing continues with the next
                                                        // tenant.
                                                        _logger.Error($"PurgeExpiredBinaryObjects - Delete failed for tenant: {tenants[idx].Id} - {tenants[idx].Name}.", ex);
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        api.CloseConnection();
                                    }
                                }


                            }
                            // Reached only when every tenant finished without an escaping
                            // exception; otherwise the outer catch runs instead.
                            uow.Complete();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("PurgeExpiredBinaryObjects failed!", ex);
            }
            finally
            {
                _logger.Info("PurgeExpiredBinaryObjects - END");
            }
        }
    }
}
