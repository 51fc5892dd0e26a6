/*
 * Application service contract for risk matrices and risk assessments. Matrix configurations and
 * risk assessment batch configurations each have create-or-update, delete, recover, load-for-edit
 * and a full paged list. Those lists take the shared input that filters by name, sorts, pages and
 * can show deleted items. Helper reads supply the editor's option lists from data sets, parameters
 * and functions. The remaining calls return assessment details for a customer or a supplier and
 * load current or previous assessments.
 */
using System.Threading.Tasks;
using Abp;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.RiskMatrix.Functions;
using Peltafen.Compliance.RiskMatrix.Operational;
using Peltafen.Compliance.RiskMatrix.Parametrization;

namespace Peltafen.Compliance.RiskMatrix
{
    public interface IRiskMatrixApplicationService : IApplicationService
    {
        Task CreateOrUpdateMatrix(MatrixConfigurationEditInput input);
        
        Task DeleteMatrix(EntityDto<long> input);
        
        /// <summary>
        /// Options are looked up by three plain strings naming the service, data set and column,
        /// and come back as ABP NameValue pairs.
        /// </summary>
        Task<NameValue[]> GetDataSetColumnValueOptions(string serviceName, string dataSetName, string dataSetColumnName);
        
        Task<DataSet[]> GetDataSets(RiskMatrixDataSetRequestInput input);

        Task<NameValue[]> GetParameterOptions(GetParameterOptionsInput input);

        Task<FunctionIgrMapOptionDescriptor[]> GetFunctionIgrMapOptions(string functionName);
        
        Task<MatrixConfigurationEditDto> GetMatrixForEdit(EntityDto<long> input);

        Task<FullPagedResultDto<MatrixConfigurationDto>> GetMatrixForList(NamePagedSortedAndFilteredWithShowDeletedItemsInputDto input);

        /// <summary>
        /// Matrices for selection are filtered by a target string rather than by paging input.
        /// </summary>
        Task<MatrixConfigurationDto[]> GetMatrixForSelect(string target);

        Task RecoverMatrix(EntityDto<long> input);

        Task CreateOrUpdateRiskAssessmentBatchConfig(RiskAssessmentBatchConfigEditInput input); 
        
        Task DeleteRiskAssessmentBatchConfig(EntityDto<long> input);

        Task<RiskAssessmentBatchConfigEditDto> GetRiskAssessmentBatchConfigForEdit(EntityDto<long> input);
        
        Task<FullPagedResultDto<RiskAssessmentBatchConfigDto>> GetRiskAssessmentBatchConfigForList(NamePagedSortedAndFilteredWithShowDeletedItemsInputDto input);
        
        Task RecoverRiskAssessmentBatchConfig(EntityDto<long> input);

        Task<RiskAssessmentDetailsDto> GetRiskAssessmentDetailsForCustomer(long customerId);

        Task<RiskAssessmentDetailsDto> GetRiskAssessmentDetailsForSupplier(long supplierId);

        Task<LoadAssessmensOutput> LoadAssessments(LoadAssessmentsInput input);

        /// <summary>
        /// Takes a risk assessment id, not a customer or supplier id, and returns an array of
        /// assessments.
        /// </summary>
        Task<RiskAssessmentDto[]> LoadPrevAssessments(long riskAssessmentId);
    }
}
