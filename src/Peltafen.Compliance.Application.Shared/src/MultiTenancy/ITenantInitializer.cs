/*
 * Order exposes a rank. InitializeTenantAsync takes a source tenant id and a target tenant id.
 */
using System.Threading.Tasks;

namespace Peltafen.Compliance.MultiTenancy
{
    public interface ITenantInitializer
    {
        int Order { get; }

        Task InitializeTenantAsync(int fromTenantId, int toTenantId);
    }
}
