// Stand-in for the Abp.EntityFrameworkCore package (not served here): the unit of work on EF Core.
// One DbContext per context type and connection string, a transaction per connection when the unit
// of work is transactional, SaveChanges and commit on completion, disposal at the end.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Data;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Configuration;
using Abp.MultiTenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Abp.EntityFrameworkCore.Uow
{
    public class EfCoreUnitOfWork : UnitOfWorkBase
    {
        private readonly IIocResolver _iocResolver;
        private readonly IAbpEfCoreConfiguration _efCoreConfiguration;

        /// <summary>Active contexts, keyed by context type and connection string.</summary>
        protected IDictionary<string, DbContext> ActiveDbContexts { get; }

        /// <summary>Open transactions, keyed by connection string; other contexts on that connection join them.</summary>
        protected IDictionary<string, IDbContextTransaction> ActiveTransactions { get; }

        public EfCoreUnitOfWork(
            IIocResolver iocResolver,
            IConnectionStringResolver connectionStringResolver,
            IUnitOfWorkFilterExecuter filterExecuter,
            IUnitOfWorkDefaultOptions defaultOptions,
            IAbpEfCoreConfiguration efCoreConfiguration)
            : base(connectionStringResolver, defaultOptions, filterExecuter)
        {
            _iocResolver = iocResolver;
            _efCoreConfiguration = efCoreConfiguration;
            ActiveDbContexts = new Dictionary<string, DbContext>();
            ActiveTransactions = new Dictionary<string, IDbContextTransaction>();
        }

        /// <summary>The contexts this unit of work has created so far.</summary>
        public IReadOnlyList<DbContext> GetAllActiveDbContexts()
        {
            return ActiveDbContexts.Values.ToList();
        }

        public virtual TDbContext GetOrCreateDbContext<TDbContext>(int? tenantId = null)
            where TDbContext : DbContext
        {
            var connectionString = ConnectionStringHelper.GetConnectionString(
                ResolveConnectionString(CreateConnectionStringResolveArgs<TDbContext>(tenantId)));
            var key = typeof(TDbContext).FullName + "#" + connectionString;

            if (ActiveDbContexts.TryGetValue(key, out var existing))
            {
                return (TDbContext)existing;
            }

            ActiveTransactions.TryGetValue(connectionString, out var activeTransaction);
            var dbContext = CreateDbContext<TDbContext>(connectionString, activeTransaction);

            if (Options.IsTransactional == true)
            {
                if (activeTransaction == null)
                {
                    var transaction = Options.IsolationLevel.HasValue
                        ? dbContext.Database.BeginTransaction(ToDataIsolationLevel(Options.IsolationLevel.Value))
                        : dbContext.Database.BeginTransaction();
                    ActiveTransactions[connectionString] = transaction;
                }
                else
                {
                    dbContext.Database.UseTransaction(activeTransaction.GetDbTransaction());
                }
            }

            ActiveDbContexts[key] = dbContext;
            return dbContext;
        }

        public virtual async Task<TDbContext> GetOrCreateDbContextAsync<TDbContext>(int? tenantId = null)
            where TDbContext : DbContext
        {
            var connectionString = ConnectionStringHelper.GetConnectionString(
                await ResolveConnectionStringAsync(CreateConnectionStringResolveArgs<TDbContext>(tenantId)));
            var key = typeof(TDbContext).FullName + "#" + connectionString;

            if (ActiveDbContexts.TryGetValue(key, out var existing))
            {
                return (TDbContext)existing;
            }

            ActiveTransactions.TryGetValue(connectionString, out var activeTransaction);
            var dbContext = CreateDbContext<TDbContext>(connectionString, activeTransaction);

            if (Options.IsTransactional == true)
            {
                if (activeTransaction == null)
                {
                    var transaction = Options.IsolationLevel.HasValue
                        ? await dbContext.Database.BeginTransactionAsync(ToDataIsolationLevel(Options.IsolationLevel.Value))
                        : await dbContext.Database.BeginTransactionAsync();
                    ActiveTransactions[connectionString] = transaction;
                }
                else
                {
                    await dbContext.Database.UseTransactionAsync(activeTransaction.GetDbTransaction());
                }
            }

            ActiveDbContexts[key] = dbContext;
            return dbContext;
        }

        protected virtual ConnectionStringResolveArgs CreateConnectionStringResolveArgs<TDbContext>(int? tenantId)
            where TDbContext : DbContext
        {
            var args = new ConnectionStringResolveArgs(tenantId.HasValue ? MultiTenancySides.Tenant : (MultiTenancySides?)null);
            args["DbContextType"] = typeof(TDbContext);
            if (tenantId.HasValue)
            {
                args["TenantId"] = tenantId.Value;
            }

            return args;
        }

        /// <summary>
        /// Builds the options with the action given to AddDbContext and resolves the context from the
        /// container, so that its session and unit-of-work provider are injected.
        /// </summary>
        protected virtual TDbContext CreateDbContext<TDbContext>(string connectionString, IDbContextTransaction activeTransaction)
            where TDbContext : DbContext
        {
            var configurer = _efCoreConfiguration.GetDbContextConfigurer<TDbContext>();
            if (configurer == null)
            {
                throw new AbpException(
                    "No DbContext configuration for " + typeof(TDbContext).FullName +
                    ": call Configuration.Modules.AbpEfCore().AddDbContext<" + typeof(TDbContext).Name + ">(...) in a module's PreInitialize.");
            }

            var configuration = new AbpDbContextConfiguration<TDbContext>(
                connectionString,
                activeTransaction?.GetDbTransaction().Connection);
            configurer(configuration);

            return _iocResolver.Resolve<TDbContext>(new { options = configuration.DbContextOptions.Options });
        }

        public override void SaveChanges()
        {
            foreach (var dbContext in GetAllActiveDbContexts())
            {
                dbContext.SaveChanges();
            }
        }

        public override async Task SaveChangesAsync()
        {
            foreach (var dbContext in GetAllActiveDbContexts())
            {
                await dbContext.SaveChangesAsync();
            }
        }

        protected override void CompleteUow()
        {
            SaveChanges();

            foreach (var activeTransaction in ActiveTransactions.Values)
            {
                activeTransaction.Commit();
            }
        }

        protected override async Task CompleteUowAsync()
        {
            await SaveChangesAsync();

            foreach (var activeTransaction in ActiveTransactions.Values)
            {
                await activeTransaction.CommitAsync();
            }
        }

        /// <summary>Disposes the transactions (rolling back those not committed) and releases the contexts.</summary>
        protected override void DisposeUow()
        {
            foreach (var activeTransaction in ActiveTransactions.Values)
            {
                activeTransaction.Dispose();
            }

            foreach (var dbContext in ActiveDbContexts.Values)
            {
                _iocResolver.Release(dbContext);
                dbContext.Dispose();
            }

            ActiveTransactions.Clear();
            ActiveDbContexts.Clear();
        }

        private static System.Data.IsolationLevel ToDataIsolationLevel(System.Transactions.IsolationLevel isolationLevel)
        {
            switch (isolationLevel)
            {
                case System.Transactions.IsolationLevel.Serializable:
                    return System.Data.IsolationLevel.Serializable;
                case System.Transactions.IsolationLevel.RepeatableRead:
                    return System.Data.IsolationLevel.RepeatableRead;
                case System.Transactions.IsolationLevel.ReadCommitted:
                    return System.Data.IsolationLevel.ReadCommitted;
                case System.Transactions.IsolationLevel.ReadUncommitted:
                    return System.Data.IsolationLevel.ReadUncommitted;
                case System.Transactions.IsolationLevel.Snapshot:
                    return System.Data.IsolationLevel.Snapshot;
                case System.Transactions.IsolationLevel.Chaos:
                    return System.Data.IsolationLevel.Chaos;
                default:
                    return System.Data.IsolationLevel.Unspecified;
            }
        }
    }
}
