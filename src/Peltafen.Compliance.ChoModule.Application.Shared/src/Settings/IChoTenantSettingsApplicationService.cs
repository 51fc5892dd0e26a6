/*
 * Reads and updates user panel style settings, passed as a single ChoStyleSettings object.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Dependency;

namespace Peltafen.Compliance.ChoModule.Settings;

public interface IChoTenantSettingsApplicationService : IApplicationService, ITransientDependency
{
    Task<ChoStyleSettings> GetUserPanelStyleSettings();
    Task UpdatePanelStyleUserSettingAsync(ChoStyleSettings input);
}
