/*
 * Declares cache administration: listing all caches, clearing one, and clearing all.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Caching.Dto;

namespace Peltafen.Compliance.Caching
{
    public interface ICachingAppService : IApplicationService
    {
        ListResultDto<CacheDto> GetAllCaches();
        /// <summary>
        /// A cache is named by a string id in EntityDto&lt;string&gt;.
        /// </summary>
        Task ClearCache(EntityDto<string> input);
        Task ClearAllCaches();
    }
}
