/*
 * Numbers the kinds of Ldi service calls. Each constant holds the number stored for a request of
 * that kind, and the aliases at the end parse to the same numbers. An alias shares its number, so
 * turning a stored value back into text may give either name; compare values, not names.
 */
namespace Peltafen.Compliance.LdiModule
{
    // HINT: You can see this items in dbo.ApiRequests
    // Do not change the values without updating the rows and views there 
    public enum LdiServiceKind
    {
        /// <summary>
        /// Zero is also the default of an unset field, so a request whose kind was never assigned
        /// reads as Unspecified.
        /// </summary>
        Unspecified = 0,

        BulletinsSearch = 1,

        ExternalFechaNovedadGetting = 2,

        ExternalSourcesGetting = 3,

        ExternalSourcesSearch = 4,

        EvaluationFromApi = 5,

        OnLineEvaluation = 6,

        SearchRelatedItems = 7,

        SearchInformacionFiscal = 8,

        SearchPackColombiaMuisca = 9,

        SearchPackColombiaRF = 10,

        SearchPackColombiaRUES = 11,

        SearchPackColombiaAJ = 12,

        SearchPackColombiaCCR = 13,

        SearchPackColombiaBDME = 14,

        SearchPackColombiaRUAF = 15,

        SearchPackColombiaRUCOM = 16,

        SearchPackColombiaDEF = 17,

        SearchPackEcuadorPROJUD = 18,

        SearchPackEcuadorANTPEN = 19,

        SearchPackEcuadorGAFI = 20,

        SearchPackArgentinaSO = 21,

        SearchPackArgentinaDC = 22,

        SearchMoreInformation = 23,
        /// <summary>
        /// The numbers run without gaps up to 26. A new kind needs the next free number, since
        /// reusing one would merge two kinds in the stored rows.
        /// </summary>
        BrowseCorporateMesh = 24,

        PorfolioBatchControl = 25,
        SearchMoreInformationHistory = 26,

        // Other names the Ldi application uses for the same kinds.
        PureDecision = Unspecified,
        FechaNovedad = ExternalFechaNovedadGetting,
        HostSources = ExternalSourcesGetting,
        Sources = ExternalSourcesSearch,
        /// <summary>
        /// Two names map to the same kind here: SourcesSearchV1 and Sources both parse to 4.
        /// </summary>
        SourcesSearchV1 = ExternalSourcesSearch,
        EvaluationsApiV1 = EvaluationFromApi,
        EvaluateV2 = EvaluationFromApi,
        OnLine = OnLineEvaluation,
        OnLine_Search_Sources = OnLineEvaluation,
        ElasticSearch0 = OnLineEvaluation,
        OnLineSearchSourcesForRelatedItems = SearchRelatedItems,
        InformacionFiscal = SearchInformacionFiscal,
        PackColombiaMuisca = SearchPackColombiaMuisca,
        PackColombiaContraloria = SearchPackColombiaRF,
        PackColombiaRUES = SearchPackColombiaRUES,
        AJsearch = SearchPackColombiaAJ,
        CCRsearch = SearchPackColombiaCCR,
        BDMEsearch = SearchPackColombiaBDME,
        RUAFsearch = SearchPackColombiaRUAF,
        RUCOMsearch = SearchPackColombiaRUCOM,
        DEFsearch = SearchPackColombiaDEF,
        PackEcuadorPROJUD = SearchPackEcuadorPROJUD,
        PackEcuadorProcesosJudiciales = SearchPackEcuadorPROJUD,
        PackEcuadorANTPEN = SearchPackEcuadorANTPEN,
        PackEcuadorAntecedentesPenales = SearchPackEcuadorANTPEN,
        PackEcuadorGAFI = SearchPackEcuadorGAFI,
        PackArgentinaSO = SearchPackArgentinaSO,
        PackArgentinaDC = SearchPackArgentinaDC,
        MoreInformation = SearchMoreInformation,
        SearchEngine_Gateway_GetMoreInfoHistory = SearchMoreInformationHistory,
        CorporateMeshEval = BrowseCorporateMesh,
        /// <summary>
        /// Both aliases resolve to 24, so requests recorded under either name cannot be told apart
        /// by their number.
        /// </summary>
        ElasticSearchGetAutoridadDelDocumento = BrowseCorporateMesh,
        PersonEvaluation = PorfolioBatchControl

    }

}
