/*
 * Host-level settings contract that reads all module settings as one edit input and writes them
 * back in one call.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Dependency;

namespace Peltafen.Compliance.ChoModule.Settings;

public interface IChoHostSettingsApplicationService : IApplicationService, ITransientDependency
{
    Task<ChoHostSettingsEditInput> GetAllSettings();
    Task UpdateAllSettings(ChoHostSettingsEditInput input);
}
