/*
 * Declares the on-line search contract. It covers raw-string lookups for corporate mesh, country
 * packs and fiscal data, plus source and bulletin searches. It also holds the register, update and
 * export calls of an evaluation. Pack lookups take their parameters as plain strings, several with
 * defaults.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Dependency;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.LdiModule.SearchEngines;

namespace Peltafen.Compliance.LdiModule.Search
{
    /// <summary>
    /// On-line searches and evaluations: sources, bulletins, country packs, corporate mesh, and
    /// the registration, certificate and PDF of an evaluation.
    /// </summary>
    public interface ILdiEvaluationApplicationService : IApplicationService, ITransientDependency
    {
        Task<List<IgjAutoridad>> GetCorporateMeshPersonas(string numeroCorrelativo);

        Task<List<IgjSociedad>> GetCorporateMeshSociedades(string numeroDocumento, string tipoDocumento);

        Task<IgjAutoridad> FindOneAutoridadDelDocumento(string numeroDocumento, string tipoDocumento);

        Task<PackColombiaMuiscaOutput> GetPackColombiaMuisca(string identificacion);

        /// <summary>
        /// tipo_persona defaults to "natural" and tipo_identificacion to "cc". As defaults declared
        /// on an interface, they apply only when the call is made through
        /// ILdiEvaluationApplicationService.
        /// </summary>
        Task<PackColombiaRFOutput> GetPackColombiaRF(string identificacion, string tipo_persona = "natural", string tipo_identificacion = "cc");

        /// <summary>
        /// Both parameters default to empty strings, so a caller can pass just one of them by name.
        /// </summary>
        Task<PackColombiaRUESOutput> GetPackColombiaRUES(string identificacion = "", string denominacion = "");

        Task<PackColombiaAJOutput> GetPackColombiaAJ(string identificacion, string tipo_identificacion = "cc");

        Task<PackColombiaCCROutput> GetPackColombiaCCR(string identificacion, string fecha_expedicion);

        Task<PackColombiaBDMEOutput> GetPackColombiaBDME(string identificacion);

        Task<PackColombiaRUAFOutput> GetPackColombiaRUAF(string identificacion, string fecha_expedicion, string tipo_identificacion = "cc");

        Task<PackColombiaRUCOMOutput> GetPackColombiaRUCOM(string identificacion, string rol = "comercializador");

        Task<PackColombiaDEFOutput> GetPackColombiaDEF(string identificacion);

        Task<PackEcuadorPROJUDOutput> GetPackEcuadorPROJUD(string identificacion);

        Task<PackEcuadorANTPENOutput> GetPackEcuadorANTPEN(string identificacion);

        /// <summary>
        /// Takes no arguments, unlike the other pack lookups.
        /// </summary>
        Task<PackEcuadorGAFIOutput> GetPackEcuadorGAFI();

        Task<PackArgentinaSOOutput> GetPackArgentinaSO(string identificacion);

        Task<PackArgentinaDCOutput> GetPackArgentinaDC(string tipo_documento, string identificacion, string sexo);

        Task<MoreInformationOutput> GetMoreInformation(string codigo, string fuente);

        Task<MoreInformationHistoryOutput> GetMoreInformationHistory(string grupoId);

        Task<InformacionFiscalOutput> GetInformacionFiscal(string idTributaria);

        Task<SearchSourcesOutput> SearchSources(SearchSourcesInput input);

        Task<SearchSourcesOutput> SearchSourcesForRelatedItems(SearchSourcesForRelatedItemsInput input);

        Task<SearchBulletinsOutput> SearchBulletins(BulletinsSearchTerms input);

        Task<AdvancedSearchViewModel> GetAdvancedSearchOptions();

        /// <summary>
        /// Takes an evaluation id; the returned SearchViewModel carries an EvaluationId alongside
        /// the searched terms.
        /// </summary>
        Task<SearchViewModel> GetSearchSettings(long evaluationId);

        Task<TagDto[]> GetUserTags();

        Task OnLineEvaluation(OnLineEvaluationInput input);

        /// <summary>
        /// Returns an OnLineEvaluationInput, unlike OnLineEvaluation and
        /// UpdateRegisteredEvaluation, which return only a Task. It is the only one of the three
        /// that gives data back to the caller.
        /// </summary>
        Task<OnLineEvaluationInput> RegisterEvaluationAsync(OnLineEvaluationInput input);

        Task UpdateRegisteredEvaluation(OnLineEvaluationInput input);

        Task<FileDto> GetScreenDataAsPdf(OnLineEvaluationInput input);

        Task<FileDto> GetCertificate(CertificateInput input);
    }
}
