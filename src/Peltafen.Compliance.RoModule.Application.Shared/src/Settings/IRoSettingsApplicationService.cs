/*
 * Declares a settings service that returns the module's settings as a RoSettingsEditDto and takes
 * the same DTO type back to update them.
 */
using Abp.Application.Services;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Runtime.Session;
using System.Threading.Tasks;

namespace Peltafen.Compliance.RoModule.Settings;

public interface IRoSettingsApplicationService : IApplicationService, ITransientDependency
{
    Task<RoSettingsEditDto> GetSettings();

    Task UpdateSettings(RoSettingsEditDto settings);
}
