/*
 * Application service contract for installation: it runs setup from an InstallDto, reads the
 * appsettings JSON and checks the database.
 */
using Abp.Application.Services;
using Abp.Dependency;
using System.Threading.Tasks;
using Peltafen.Compliance.Install.Dto;

namespace Peltafen.Compliance.Install
{
    public interface IInstallAppService : IApplicationService, ITransientDependency
    {
        Task Setup(InstallDto input);

        AppSettingsJsonDto GetAppSettingsJson();

        CheckDatabaseOutput CheckDatabase();
    }
}
