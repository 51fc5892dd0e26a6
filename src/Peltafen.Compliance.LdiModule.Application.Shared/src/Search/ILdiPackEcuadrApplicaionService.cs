/*
 * Declares the two Ecuador pack searches. Each takes its own terms type and returns its own result
 * type from the Ecuador packs namespace.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Dependency;
using Peltafen.Compliance.LdiModule.SearchEngines.Packs.Ecuador;

namespace Peltafen.Compliance.LdiModule.Search
{
    /// <summary>
    /// Lookups of the Ecuador pack.
    /// </summary>
    public interface ILdiPackEcuadrApplicaionService : IApplicationService, ITransientDependency
    {
        Task<EcuadorAntecedentesPenalesPackSearchResult> SearchAntecedentesPenales(EcuadorAntecedentesPenalesPackSearchTerms input);

        Task<EcuadorProcesosJudicialesPackSearchResult> SearchProcesosJudiciales(EcuadorProcesosJudicialesPackSearchTerms input);
    }
}
