/*
 * Declares CRUD over dynamic entity properties keyed by int id. It also lists the properties of
 * one entity and the entities that have dynamic properties. It extends neither IApplicationService
 * nor ITransientDependency.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using System.Threading.Tasks;
using Peltafen.Compliance.DynamicEntityProperties.Dto;
using Peltafen.Compliance.DynamicEntityPropertyValues.Dto;

namespace Peltafen.Compliance.DynamicEntityProperties
{
    public interface IDynamicEntityPropertyAppService
    {
        Task<DynamicEntityPropertyDto> Get(int id);

        Task<ListResultDto<DynamicEntityPropertyDto>> GetAllPropertiesOfAnEntity(DynamicEntityPropertyGetAllInput input);

        Task<ListResultDto<DynamicEntityPropertyDto>> GetAll();

        Task Add(DynamicEntityPropertyDto dto);

        Task Update(DynamicEntityPropertyDto dto);

        Task Delete(int id);

        Task<ListResultDto<GetAllEntitiesHasDynamicPropertyOutput>> GetAllEntitiesHasDynamicProperty();
    }
}
