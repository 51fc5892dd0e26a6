using System.Threading.Tasks;
using Abp.Application.Services;

namespace Peltafen.Compliance.SosModule.Maintenance
{
    /// <summary>
    /// Maintenance tasks of the Sos module.
    /// </summary>
    public interface ISosMaintenanceApplicationService : IApplicationService
    {
        Task RecomputeRegisteredAcumulators();
    }
}
