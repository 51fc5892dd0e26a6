using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Dependency;

namespace Peltafen.Compliance.LdiModule.Settings
{
    /// <summary>
    /// Tenant settings of the module: how long searches are kept.
    /// </summary>
    public interface ILdiTenantSettingsApplicationService : IApplicationService, ITransientDependency
    {
        Task<LdiTenantSettingsEditDto> GetAllSettings();

        Task UpdateAllSettings(LdiTenantSettingsEditDto input);
    }
}
