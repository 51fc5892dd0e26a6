using System.Threading.Tasks;
using Abp.Application.Services;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Alyc
{
    /// <summary>
    /// Alyc operations: one by id, a filtered page, and deletion.
    /// </summary>
    public interface ISosAlycApplicationService : IApplicationService
    {
        Task DeleteOperacion(DeleteOperacionEditInput input);

        Task<SosAlycOperacionDto> GetOperacion(string operacionId);

        Task<SosAlycOperacionListOutput> GetOperacionesForList(SosAlycOperacionListInput input);
    }
}
