/*
 * Declares shared lookups: editions for a combobox, a paged user search, and the default edition
 * name.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Common.Dto;
using Peltafen.Compliance.Editions.Dto;

namespace Peltafen.Compliance.Common
{
    public interface ICommonLookupAppService : IApplicationService
    {
        /// <summary>
        /// onlyFreeItems defaults to false, so callers that omit it pass false.
        /// </summary>
        Task<ListResultDto<SubscribableEditionComboboxItemDto>> GetEditionsForCombobox(bool onlyFreeItems = false);

        Task<PagedResultDto<NameValueDto>> FindUsers(FindUsersInput input);

        /// <summary>
        /// Synchronous and without input, unlike the other two calls.
        /// </summary>
        GetDefaultEditionNameOutput GetDefaultEditionName();
    }
}
