using System.Threading.Tasks;
using Abp.Application.Services;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Banking
{
    /// <summary>
    /// Banking operations: one by id, a filtered page, and deletion.
    /// </summary>
    public interface ISosBankingApplicationService : IApplicationService
    {
        Task DeleteOperacion(DeleteOperacionEditInput input);

        Task<SosBankingOperacionDto> GetOperacion(string operacionId);

        Task<SosBankingOperacionListOutput> GetOperacionesForList(SosBankingOperacionListInput input);
    }
}
