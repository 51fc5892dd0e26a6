/*
 * Service contract for batch control configs: load one for editing, create or update it, delete
 * and recover it, and launch its batch process. Each call except the create-or-update takes its
 * target as an EntityDto id.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Dependency;

namespace Peltafen.Compliance.ChoModule.Batch;

public interface IChoBatchApplicationService: IApplicationService, ITransientDependency
    {
        Task<CheckOneBatchControlConfigEditInput> GetBatchControlConfigForEdit(EntityDto input);
        Task<CheckOneBatchControlConfigDto> CreateOrUpdateBatchControlConfig(CheckOneBatchControlConfigEditInput input);
        Task DeleteBatchControlConfig (EntityDto input);
        Task RecoverBatchControlConfig(EntityDto input);
        Task LaunchBatchControlProcess(EntityDto input);
    }  
