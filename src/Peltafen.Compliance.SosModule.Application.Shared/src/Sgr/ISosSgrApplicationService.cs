using System.Threading.Tasks;
using Abp.Application.Services;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Sgr
{
    /// <summary>
    /// Sgr operations: one by id, a filtered page, and deletion.
    /// </summary>
    public interface ISosSgrApplicationService : IApplicationService
    {
        Task DeleteOperacion(DeleteOperacionEditInput input);

        Task<SosSgrOperacionDto> GetOperacion(string operacionId);

        Task<SosSgrOperacionListOutput> GetOperacionesForList(SosSgrOperacionListInput input);
    }
}
