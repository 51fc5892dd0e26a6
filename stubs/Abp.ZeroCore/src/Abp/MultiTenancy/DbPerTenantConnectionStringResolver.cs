// Stand-in for the Abp.ZeroCore package (not served here): Abp.MultiTenancy's per-tenant
// connection string resolver, with the members the callers use.
using Abp.Configuration.Startup;
using Abp.Domain.Uow;

namespace Abp.MultiTenancy
{
    /// <summary>
    /// Resolves the connection string of the host or of a tenant's own database.
    /// </summary>
    public interface IDbPerTenantConnectionStringResolver : IConnectionStringResolver
    {
    }

    /// <summary>
    /// The program keeps every tenant in the host database, so both sides resolve to the default
    /// connection string ("Default").
    /// </summary>
    public class DbPerTenantConnectionStringResolver : DefaultConnectionStringResolver, IDbPerTenantConnectionStringResolver
    {
        public DbPerTenantConnectionStringResolver(IAbpStartupConfiguration configuration)
            : base(configuration)
        {
        }
    }
}
