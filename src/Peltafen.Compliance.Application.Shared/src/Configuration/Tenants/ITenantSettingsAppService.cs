/*
 * Declares tenant settings calls: reading and updating all settings, and clearing the logo and the
 * custom CSS.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Peltafen.Compliance.Configuration.Tenants.Dto;

namespace Peltafen.Compliance.Configuration.Tenants
{
    public interface ITenantSettingsAppService : IApplicationService
    {
        Task<TenantSettingsEditDto> GetAllSettings();

        Task UpdateAllSettings(TenantSettingsEditDto input);        
        
        /// <summary>
        /// ClearLogo and ClearCustomCss take no arguments.
        /// </summary>
        Task ClearLogo();
        
        Task ClearCustomCss();
    }
}
