/*
 * Declares the read side of stored evaluations. The details, bulletins, matches and
 * previous-evaluations calls each take the same evaluation id, so a details screen can load them
 * with separate calls.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Dependency;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.LdiModule.Evaluations
{
    /// <summary>
    /// Browsing of stored evaluations, their matches and bulletins, and their PDF exports.
    /// </summary>
    public interface ILdiEvaluationsApplicationService : IApplicationService, ITransientDependency
    {
        Task<EvaluationDetails> EvaluationDetails(long id);

        Task<EvaluationDetailsBulletins> EvaluationDetailsBulletins(long id);

        Task<EvaluationDetailsMatches> EvaluationDetailsMarches(long id);

        Task<EvaluationDto[]> EvaluationDetailsPrevs(long id);

        Task<EvaluationListOutput> Evaluations(EvaluationListInput input);

        Task<EvaluationBySourceKindListOutput> EvaluationsBySourceKinds(EvaluationBySourceKindListInput input);

        Task<ListResultDto<HostSourceKindDto>> GetSourceKindsWithIds(GetEntitiesWithIdsInput<int> input);

        /// <summary>
        /// Takes the rows already shown on screen, inside LdiEvaluationInput, rather than query
        /// filters, and returns the PDF as a FileDto.
        /// </summary>
        Task<FileDto> GetEvaluationScreenDataAsPdf(LdiEvaluationInput input);

        Task<FileDto> GetEvaluationHistoryAsPdf(EvaluationHistoryInput input);
    }
}
