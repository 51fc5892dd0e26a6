/*
 * Declares host settings calls: reading all settings, updating them, and sending a test email.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Peltafen.Compliance.Configuration.Host.Dto;

namespace Peltafen.Compliance.Configuration.Host
{
    public interface IHostSettingsAppService : IApplicationService
    {
        Task<HostSettingsEditDto> GetAllSettings();
        Task UpdateAllSettings(HostSettingsEditDto input);
        Task SendTestEmail(SendTestEmailInput input);
    }
}
