/*
 * Declares CRUD over dynamic entity property values keyed by int id, plus two filtered queries.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using System.Threading.Tasks;
using Peltafen.Compliance.DynamicEntityProperties.Dto;
using Peltafen.Compliance.DynamicEntityPropertyValues.Dto;

namespace Peltafen.Compliance.DynamicEntityProperties
{
    public interface IDynamicEntityPropertyValueAppService
    {
        Task<DynamicEntityPropertyValueDto> Get(int id);

        Task<ListResultDto<DynamicEntityPropertyValueDto>> GetAll(GetAllInput input);

        Task Add(DynamicEntityPropertyValueDto input);

        Task Update(DynamicEntityPropertyValueDto input);

        Task Delete(int id);

        /// <summary>
        /// Unlike GetAll, which wraps values in a ListResultDto, this returns a dedicated output
        /// type.
        /// </summary>
        Task<GetAllDynamicEntityPropertyValuesOutput> GetAllDynamicEntityPropertyValues(GetAllDynamicEntityPropertyValuesInput input);
    }
}
