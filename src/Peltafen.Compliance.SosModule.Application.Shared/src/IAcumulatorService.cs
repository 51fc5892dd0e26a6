using System.Threading.Tasks;

namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// Recomputes the registered accumulators of one business line.
    /// </summary>
    public interface IAcumulatorService
    {
        Task RecomputeRegisteredAcumulatorsAsync(int? tenantId);
    }
}
