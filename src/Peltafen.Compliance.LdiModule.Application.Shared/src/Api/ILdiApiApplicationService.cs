/*
 * Contract of the Ldi API: two evaluation versions, two source-search versions, report download,
 * the FechaNovedad date and the source list.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Dependency;
using Microsoft.AspNetCore.Mvc;

namespace Peltafen.Compliance.LdiModule.Api
{
    public interface ILdiApiApplicationService : IApplicationService, ITransientDependency
    {
        /// <summary>
        /// Each method returns an ObjectResult, so the implementation chooses the HTTP status and
        /// body for each call.
        /// </summary>
        Task<ObjectResult> EvaluateV1Async(EvaluationRequest request);

        Task<ObjectResult> EvaluateV2Async(EvaluationRequest request);

        Task<ObjectResult> SourcesSearchV1Async(SourcesSearchRequest request);

        Task<ObjectResult> SourcesSearchV2Async(SourcesSearchRequest request);

        Task<ObjectResult> GetEvaluationReportAsync(EvaluationReportRequest request);

        Task<ObjectResult> GetFechaNovedadAsync();

        Task<ObjectResult> GetSourcesAsync();
    }
}
