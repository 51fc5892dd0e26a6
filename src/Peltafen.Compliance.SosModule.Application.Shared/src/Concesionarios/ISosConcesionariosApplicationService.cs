using System.Threading.Tasks;
using Abp.Application.Services;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Concesionarios
{
    /// <summary>
    /// Concesionarios operations: one by id, a filtered page, and deletion.
    /// </summary>
    public interface ISosConcesionariosApplicationService : IApplicationService
    {
        Task DeleteOperacion(DeleteOperacionEditInput input);

        Task<SosConcesionariosOperacionDto> GetOperacion(string operacionId);

        Task<SosConcesionariosOperacionListOutput> GetOperacionesForList(SosConcesionariosOperacionListInput input);
    }
}
