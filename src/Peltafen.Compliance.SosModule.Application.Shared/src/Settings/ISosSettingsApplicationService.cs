using System.Threading.Tasks;
using Abp.Application.Services;

namespace Peltafen.Compliance.SosModule.Settings
{
    /// <summary>
    /// Reads and updates the Sos settings of the current tenant.
    /// </summary>
    public interface ISosSettingsApplicationService : IApplicationService
    {
        Task<SosSettingsEditDto> GetSettings();

        Task UpdateSettings(SosSettingsEditDto settings);
    }
}
