using System.Threading.Tasks;
using Abp.Application.Services;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Cva
{
    /// <summary>
    /// Cva operations: one by id, a filtered page, and deletion.
    /// </summary>
    public interface ISosCvaApplicationSevice : IApplicationService
    {
        Task DeleteOperacion(DeleteOperacionEditInput input);

        Task<SosCvaOperacionDto> GetOperacion(string operacionId);

        Task<SosCvaOperacionListOutput> GetOperacionesForList(SosCvaOperacionListInput input);
    }
}
