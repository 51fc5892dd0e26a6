using System.Threading.Tasks;
using Abp.Application.Services;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Psp
{
    /// <summary>
    /// Psp operations: one by id, a filtered page, and deletion.
    /// </summary>
    public interface ISosPspApplicationService : IApplicationService
    {
        Task DeleteOperacion(DeleteOperacionEditInput input);

        Task<SosPspOperacionDto> GetOperacion(string operacionId);

        Task<SosPspOperacionListOutput> GetOperacionesForList(SosPspOperacionListInput input);
    }
}
