using System.Threading.Tasks;

namespace Peltafen.Compliance.MultiTenancy
{
    /// <summary>
    /// Copies host data into the tenants that keep their own database; the services run ranked by
    /// Order.
    /// </summary>
    public interface IHostDataSyncronizationService
    {
        int Order { get; }

        Task SyncronizeAcrossDatabasesAsync();
    }
}
