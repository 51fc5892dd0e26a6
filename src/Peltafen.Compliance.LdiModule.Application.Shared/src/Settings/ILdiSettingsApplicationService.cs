using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Dependency;

namespace Peltafen.Compliance.LdiModule.Settings
{
    /// <summary>
    /// Host settings of the module: the external services it calls.
    /// </summary>
    public interface ILdiSettingsApplicationService : IApplicationService, ITransientDependency
    {
        Task<LdiSettingsEditDto> GetAllSettings();

        Task UpdateAllSettings(LdiSettingsEditDto input);
    }
}
