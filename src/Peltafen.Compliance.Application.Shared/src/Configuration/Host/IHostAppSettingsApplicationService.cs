/*
 * Declares reading and updating host application settings through one AppSettingsEditDto.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Peltafen.Compliance.Configuration.Host.AppSettingsDtos;

namespace Peltafen.Compliance.Configuration.Host
{
    public interface IHostAppSettingsApplicationService : IApplicationService
    {
        Task<AppSettingsEditDto> GetSettings();
        /// <summary>
        /// UpdateSettings takes the same type GetSettings returns, so a caller can read, change and
        /// send it back.
        /// </summary>
        Task UpdateSettings(AppSettingsEditDto settings);
    }
}
