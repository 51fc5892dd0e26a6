/*
 * Reads and updates the data settings through a single DataSettingsEditDto that both methods
 * share.
 */
using Abp.Application.Services;
using Abp.Dependency;
using System.Threading.Tasks;

namespace Peltafen.Compliance.Data.Settings
{
    public interface IDataSettingsApplicationService : IApplicationService, ITransientDependency
    {
        Task<DataSettingsEditDto> GetSettings();
        Task UpdateSettings(DataSettingsEditDto settings);

    }
}
