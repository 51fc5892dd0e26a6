/*
 * Declares CRUD over dynamic properties keyed by int id, plus a synchronous lookup of an allowed
 * input type by name.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.UI.Inputs;
using System.Threading.Tasks;
using Peltafen.Compliance.DynamicEntityProperties.Dto;

namespace Peltafen.Compliance.DynamicEntityProperties
{
    public interface IDynamicPropertyAppService
    {
        Task<DynamicPropertyDto> Get(int id);

        Task<ListResultDto<DynamicPropertyDto>> GetAll();

        Task Add(DynamicPropertyDto dto);

        Task Update(DynamicPropertyDto dto);

        Task Delete(int id);

        /// <summary>
        /// Returns ABP's IInputType rather than a DTO.
        /// </summary>
        IInputType FindAllowedInputType(string name);
    }
}
