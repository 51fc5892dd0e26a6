// Stand-in for the Abp.EntityFrameworkCore package (not served here): the unit of work on EF Core.
// One DbContext per context type and connection string, a transaction for each when the unit of
// work is transactional, SaveChanges and commit on completion, disposal at the end.
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Data;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Configuration;
using Abp.MultiTenancy;
using Abp.Transactions.Extensions;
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

        /// <summary>The open transactions of the active contexts.</summary>
        protected IList<IDbContextTransaction> ActiveTransactions { get; }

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
            ActiveTransactions = new List<IDbContextTransaction>();
        }

        /// <summary>
        /// Takes a tenant id and builds the key from context type and connection string only,
        /// unlike the real EfCoreUnitOfWork, whose method takes a multi-tenancy side and an
        /// optional name that is appended to the key.
        /// </summary>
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

            // The unit of work's Timeout option is never applied to the new context's command
            // timeout here; the real unit of work sets it on relational contexts that have none.
            var dbContext = CreateDbContext<TDbContext>(connectionString);

            // Each new context begins its own transaction, even when another active context uses
            // the same connection string; the real unit of work's transaction strategy shares one
            // database transaction among the contexts of a connection string.
            if (Options.IsTransactional == true)
            {
                ActiveTransactions.Add(Options.IsolationLevel.HasValue
                    ? dbContext.Database.BeginTransaction(Options.IsolationLevel.Value.ToSystemDataIsolationLevel())
                    : dbContext.Database.BeginTransaction());
            }

            ActiveDbContexts[key] = dbContext;
            return dbContext;
        }

        protected virtual ConnectionStringResolveArgs CreateConnectionStringResolveArgs<TDbContext>(int? tenantId)
            where TDbContext : DbContext
        {
            var args = new ConnectionStringResolveArgs(tenantId.HasValue ? MultiTenancySides.Tenant : (MultiTenancySides?)null);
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
        protected virtual TDbContext CreateDbContext<TDbContext>(string connectionString)
            where TDbContext : DbContext
        {
            var configurer = _efCoreConfiguration.GetDbContextConfigurer<TDbContext>();
            if (configurer == null)
            {
                throw new AbpException(
                    "No DbContext configuration for " + typeof(TDbContext).FullName +
                    ": call Configuration.Modules.AbpEfCore().AddDbContext<" + typeof(TDbContext).Name + ">(...) in a module's PreInitialize.");
            }

            var configuration = new AbpDbContextConfiguration<TDbContext>(connectionString);
            configurer(configuration);

            return _iocResolver.Resolve<TDbContext>(new { options = configuration.DbContextOptions.Options });
        }

        public override void SaveChanges()
        {
            foreach (var dbContext in ActiveDbContexts.Values)
            {
                dbContext.SaveChanges();
            }
        }

        public override async Task SaveChangesAsync()
        {
            foreach (var dbContext in ActiveDbContexts.Values)
            {
                await dbContext.SaveChangesAsync();
            }
        }

        protected override void CompleteUow()
        {
            SaveChanges();

            foreach (var activeTransaction in ActiveTransactions)
            {
                activeTransaction.Commit();
            }
        }

        protected override async Task CompleteUowAsync()
        {
            await SaveChangesAsync();

            foreach (var activeTransaction in ActiveTransactions)
            {
                await activeTransaction.CommitAsync();
            }
        }

        /// <summary>Disposes the transactions (rolling back those not committed) and releases the contexts.</summary>
        protected override void DisposeUow()
        {
            foreach (var activeTransaction in ActiveTransactions)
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
    }
}
