/*
 * Serves one tenant's stored records and their child lists, a spreadsheet export of the user's
 * grid, the tenant's plan settings, and category lookups from a remote service. Most public
 * methods first get the tenant id from the inherited GetCurrentTenantIdOrCrash. They then either
 * pass it to the custom repository or use it in repository predicates, and map the entities to
 * DTOs through ObjectMapper. The export reads the user's saved grid columns and config, loads a
 * DataTable for those columns, and passes it to the exporter built in the constructor. The three
 * category lookups skip the tenant step and share one private helper. That helper reads the
 * endpoint credentials from application settings, logs in, fetches the data reference with the
 * login token, and returns raw JSON for the caller to deserialize.
 */
using Abp.Application.Features;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Localization;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Peltafen.Compliance.ChoModule.Settings;
using Peltafen.Compliance.Grids;
using Peltafen.Compliance.ChoModule.Entities;
using Peltafen.Compliance.ChoModule.Exporting;
using Peltafen.Compliance.ChoModule.SearchEngines;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.Storage;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Peltafen.Compliance.SettingsModels;
using Peltafen.Compliance.MultiTenancy;
using Abp.Domain.Repositories;
using Abp.Runtime.Session;

namespace Peltafen.Compliance.ChoModule
{
    /// <summary>
    /// ABP checks the "Cho" permission and the "Cho" feature before any method body runs, so a
    /// caller lacking either is rejected before any tenant lookup or repository call.
    /// </summary>
    [AbpAuthorize("Cho")]
    [RequiresFeature("Cho")]
    public class ChoAppService : ChoAppServiceBase, IChoAppService
    {
        /// <summary>
        /// Custom repository used for three things: the paged grid query, the export DataTable
        /// query, and single-record fetches by id.
        /// </summary>
        private readonly CheckOneRepository _checkOneRepo;
        private readonly CheckOneExcelExporter _checkOneExporter;
        private readonly TenantManager _tenantManager;
        /// <summary>
        /// Each generic repository below holds one kind of child row linked to a parent record by
        /// CheckOneId. The list methods query every one of them the same way, by parent id and
        /// tenant.
        /// </summary>
        private readonly IRepository<CheckOneBoletines, long> _checkOneBoletinesRepo;
        private readonly IRepository<CheckOneBancos, long> _checkOneBancosRepo;
        private readonly IRepository<CheckOneActividades, long> _checkOneActividadesRepo;
        private readonly IRepository<CheckOneChqRechazados, long> _checkOneChqRechazadosRepo;
        private readonly IRepository<CheckOneDomicilios, long> _checkOneDomiciliosRepo;
        private readonly IRepository<CheckOneDomicilioFiscal, long> _checkOneDomicilioFiscalRepo;
        private readonly IRepository<CheckOneImpuestos, long> _checkOneImpuestosRepo;
        private readonly IRepository<CheckOneLegales, long> _checkOneLegalesRepo;
        private readonly IRepository<CheckOneMarcas, long> _checkOneMarcasRepo;
        private readonly IRepository<CheckOneNoticiasAdversas, long> _checkOneNoticiasAdversasRepo;
        private readonly IRepository<CheckOnePEP, long> _checkOnePEPRepo;
        private readonly IRepository<CheckOneQuiebras, long> _checkOneQuiebrasRepo;
        private readonly IRepository<CheckOneRelConocidos, long> _checkOneRelConocidosRepo;
        private readonly IRepository<CheckOneRelaciones, long> _checkOneRelacionesRepo;
        private readonly IRepository<CheckOneRelFamiliares, long> _checkOneRelFamiliaresRepo;
        private readonly IRepository<CheckOneRelSociedades, long> _checkOneRelSociedadesRepo;
        private readonly IRepository<CheckOneSancionado, long> _checkOneSancionadoRepo;
        private readonly IRepository<CheckOneLicitaciones, long> _checkOneLicitacionesRepo;
        private readonly IRepository<CheckOneSeguros, long> _checkOneSegurosRepo;
        private readonly IRepository<CheckOneSujetoObligado, long> _checkOneSujetoObligadoRepo;
        private readonly IRepository<CheckOneTelefonos, long> _checkOneTelefonosRepo;
        private readonly IRepository<CheckOneTerrorismo, long> _checkOneTerrorismoRepo;
        /// <summary>
        /// Supplies the per-user column list and saved grid config that drive the export. It is not
        /// used by any other method here.
        /// </summary>
        private IGridConfigManager _gridConfigManager;
        /// <summary>
        /// Kept only to build the exporter in the constructor.
        /// </summary>
        private readonly ILocalizationContext _localizationContext;

        /// <summary>
        /// All collaborators are injected except the exporter. The exporter is created here, so
        /// tempFileCacheManager reaches this class only through the exporter and is not stored in a
        /// field.
        /// </summary>
        public ChoAppService(TenantManager tenantManager,
            CheckOneRepository checkOneRepo,
            IRepository<CheckOneBoletines, long> checkOneBoletinesRepo,
            IRepository<CheckOneBancos, long> checkOneBancosRepo,
            IRepository<CheckOneActividades, long> checkOneActividadesRepo,
            IRepository<CheckOneChqRechazados, long> checkOneChqRechazadosRepo,
            IRepository<CheckOneDomicilios, long> checkOneDomiciliosRepo,
            IRepository<CheckOneDomicilioFiscal, long> checkOneDomicilioFiscalRepo,
            IRepository<CheckOneImpuestos, long> checkOneImpuestosRepo,
            IRepository<CheckOneLegales, long> checkOneLegalesRepo,
            IRepository<CheckOneMarcas, long> checkOneMarcasRepo,
            IRepository<CheckOneNoticiasAdversas, long> checkOneNoticiasAdversasRepo,
            IRepository<CheckOnePEP, long> checkOnePEPRepo,
            IRepository<CheckOneQuiebras, long> checkOneQuiebrasRepo,
            IRepository<CheckOneRelaciones, long> checkOneRelacionesRepo,
            IRepository<CheckOneRelConocidos, long> checkOneRelConocidosRepo,
            IRepository<CheckOneRelFamiliares, long> checkOneRelFamiliaresRepo,
            IRepository<CheckOneRelSociedades, long> checkOneRelSociedadesRepo,
            IRepository<CheckOneSancionado, long> checkOneSancionadoRepo,
            IRepository<CheckOneSeguros, long> checkOneSegurosRepo,
            IRepository<CheckOneSujetoObligado, long> checkOneSujetoObligadoRepo,
            IRepository<CheckOneTelefonos, long> checkOneTelefonosRepo,
            IRepository<CheckOneTerrorismo, long> checkOneTerrorismoRepo,
            IRepository<CheckOneLicitaciones, long> checkOneLicitacionesRepo,
            IGridConfigManager gridConfigManager,
            ITempFileCacheManager tempFileCacheManager,
            ILocalizationContext localizationContext)
        {
            _localizationContext = localizationContext;
            _gridConfigManager = gridConfigManager;
            _checkOneRepo = checkOneRepo;
            _checkOneBancosRepo = checkOneBancosRepo;
            _checkOneBoletinesRepo = checkOneBoletinesRepo;
            _checkOneActividadesRepo = checkOneActividadesRepo;
            _checkOneChqRechazadosRepo = checkOneChqRechazadosRepo;
            _checkOneDomiciliosRepo = checkOneDomiciliosRepo;
            _checkOneImpuestosRepo = checkOneImpuestosRepo;
            _checkOneLegalesRepo = checkOneLegalesRepo;
            _checkOneMarcasRepo = checkOneMarcasRepo;
            _checkOneNoticiasAdversasRepo = checkOneNoticiasAdversasRepo;
            _checkOnePEPRepo = checkOnePEPRepo;
            _checkOneQuiebrasRepo = checkOneQuiebrasRepo;
            _checkOneRelacionesRepo = checkOneRelacionesRepo;
            _checkOneRelConocidosRepo = checkOneRelConocidosRepo;
            _checkOneRelFamiliaresRepo = checkOneRelFamiliaresRepo;
            _checkOneRelSociedadesRepo = checkOneRelSociedadesRepo;
            _checkOneSancionadoRepo = checkOneSancionadoRepo;
            _checkOneDomicilioFiscalRepo = checkOneDomicilioFiscalRepo;
            _checkOneSegurosRepo = checkOneSegurosRepo;
            _checkOneSujetoObligadoRepo = checkOneSujetoObligadoRepo;
            _checkOneTelefonosRepo = checkOneTelefonosRepo;
            _checkOneTerrorismoRepo = checkOneTerrorismoRepo;
            _checkOneLicitacionesRepo = checkOneLicitacionesRepo;
            _tenantManager = tenantManager;
            // The exporter is built after _localizationContext is assigned, so it receives the
            // injected context. One exporter instance serves every export call on this service
            // instance.
            _checkOneExporter = new CheckOneExcelExporter(_localizationContext, tempFileCacheManager);
        }

        /// <summary>
        /// Produces a file from the user's saved grid definition. filter.id selects the grid
        /// config, and the same column list is passed to the query and to the exporter, which keeps
        /// the DataTable columns and the file layout aligned.
        /// </summary>
        public async Task<FileDto> ExportInformation(CheckOneExportDtoFilter filter)
        {
            // Grid configs are stored per user, so both grid reads are keyed by the session's user
            // identifier together with the grid id.
            var userId = AbpSession.ToUserIdentifier();

            List<GridConfigColumnDto> columms = _gridConfigManager.GetColumns(userId, filter.id);
            GridConfig grid = _gridConfigManager.Read(userId, filter.id);

            // The tenant comes from the session and not from the filter, so the export covers only
            // the caller's own tenant data.
            int tenantId = GetCurrentTenantIdOrCrash();

            // Only the control id, the control record id and the grid config id are copied from
            // the export filter. Every other field of CheckOneDtoFilter keeps its default value.
            var request = new CheckOneDtoFilter()
            {
                ControlId = filter.ControlId,
                ControlRecordId = filter.ControlRecordId,
                GridConfigId = filter.id
            };

            // The repository builds the DataTable from the requested columns, scoped by the tenant
            // id passed first.
            DataTable dt = await _checkOneRepo.GetCheckOneExportList(tenantId, columms, request);

            // The grid's saved name and the localized "Cho" text are passed to the exporter along
            // with the data and columns.
            return _checkOneExporter.ExportToFile(dt, columms, grid.GridConfigName, L("Cho"));
        }

        /// <summary>
        /// Builds the tenant's plan settings from two feature values. If no plan feature value
        /// exists, it returns a default-constructed ChoTenantPlanSettings and the NSE flag is never
        /// applied.
        /// </summary>
        [HttpGet]
        public ChoTenantPlanSettings GetPlanSettings()
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            // Each lookup reads the tenant's feature values and takes the first entry with that
            // exact name. FirstOrDefault gives null when the feature is absent, which is why the
            // null-conditional checks follow.
            var reference = _tenantManager.GetFeatureValues(tenantId).Where((t) => t.Name == "Cho.PlanSelected").FirstOrDefault();
            var nseEnabled = _tenantManager.GetFeatureValues(tenantId).Where((t) => t.Name == "Cho.NSEEnabled").FirstOrDefault();
            ChoTenantPlanSettings planSettings = new ChoTenantPlanSettings();
            var nseFlagValue = false;
            // Boolean.TryParse ignores case and surrounding whitespace, so "True" or " true "
            // turns NSE on. Any other text, such as "1" or "yes", makes TryParse write false, and
            // the flag stays off.
            if (nseEnabled?.Value != null)
            {
                Boolean.TryParse(nseEnabled.Value, out nseFlagValue);
            }

            if (reference?.Value != null)
            {
                // The plan string goes to PreparePlan unchanged, together with the parsed flag.
                // For example, a selected plan with NSEEnabled "TRUE" calls PreparePlan(plan,
                // withNSE: true).
                planSettings.PreparePlan(plan: reference.Value, withNSE: nseFlagValue);
            }

            return planSettings;
        }

        /// <summary>
        /// Filtering and paging are left entirely to the repository, which receives the filter and
        /// the session tenant. EndRow repeats the requested end row so the grid client can track
        /// its position. A null EndRow becomes 0.
        /// </summary>
        [HttpPost]
        public async Task<CheckOneGridResult> GetInformation(CheckOneDtoFilter filter)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            CheckOneGridDto[] information = await _checkOneRepo.GetCheckOneList(filter: filter, tenantId: tenantId);
            var results = new CheckOneGridResult
            {
                Rows = information,
                EndRow = filter.EndRow.GetValueOrDefault(),
            };
            return results;
        }

        /// <summary>
        /// Fetches by id first and checks ownership afterwards. ABP's GetAsync throws
        /// EntityNotFoundException for an unknown id. A record that belongs to another tenant is
        /// rejected with a UserFriendlyException whose message is the key string as written.
        /// </summary>
        [HttpGet]
        public async Task<CheckOneDto> Read(long id)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            CheckOne dboCheckOne = await _checkOneRepo.GetAsync(id);

            // This comparison is the only tenant guard on this path, because GetAsync loads the
            // record by id alone.
            if (dboCheckOne.TenantId != tenantId)
            {
                throw new UserFriendlyException("Cho.Panels.UserTenantAccessForbidden");
            }
            return ObjectMapper.Map<CheckOneDto>(dboCheckOne);
        }

        /// <summary>
        /// The parent id and the tenant are tested in one predicate. An id from another tenant, or
        /// an id with no children, therefore returns an empty list instead of throwing, unlike
        /// Read. The child list methods below follow the same pattern.
        /// </summary>
        [HttpGet]
        public async Task<List<CheckOneActividadesDto>> GetActividadesList(long id)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            // GetAllListAsync loads all matching rows with no paging, so the list size depends
            // only on how many children the parent has.
            List<CheckOneActividades> dboList = await _checkOneActividadesRepo.GetAllListAsync(t => t.CheckOneId == id && t.TenantId == tenantId);
            return ObjectMapper.Map<List<CheckOneActividadesDto>>(dboList);
        }

        [HttpGet]
        public async Task<List<CheckOneDomiciliosDto>> GetDomiciliosList(long id)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            List<CheckOneDomicilios> dboList = await _checkOneDomiciliosRepo.GetAllListAsync(t => t.CheckOneId == id && t.TenantId == tenantId);
            return ObjectMapper.Map<List<CheckOneDomiciliosDto>>(dboList);
        }

        [HttpGet]
        public async Task<List<CheckOneDomicilioFiscalDto>> GetDomicilioFiscalList(long id)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            List<CheckOneDomicilioFiscal> dboList = await _checkOneDomicilioFiscalRepo.GetAllListAsync(t => t.CheckOneId == id && t.TenantId == tenantId);
            return ObjectMapper.Map<List<CheckOneDomicilioFiscalDto>>(dboList);
        }

        [HttpGet]
        public async Task<List<CheckOneTelefonosDto>> GetTelefonosList(long id)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            List<CheckOneTelefonos> dboList = await _checkOneTelefonosRepo.GetAllListAsync(t => t.CheckOneId == id && t.TenantId == tenantId);
            return ObjectMapper.Map<List<CheckOneTelefonosDto>>(dboList);
        }

        [HttpGet]
        public async Task<List<CheckOneBancosDto>> GetBancosList(long id)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            List<CheckOneBancos> dboList = await _checkOneBancosRepo.GetAllListAsync(t => t.CheckOneId == id && t.TenantId == tenantId);
            return ObjectMapper.Map<List<CheckOneBancosDto>>(dboList);
        }

        [HttpGet]
        public async Task<List<CheckOneBoletinesDto>> GetBoletinesList(long id)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            List<CheckOneBoletines> dboList = await _checkOneBoletinesRepo.GetAllListAsync(t => t.CheckOneId == id && t.TenantId == tenantId);
            return ObjectMapper.Map<List<CheckOneBoletinesDto>>(dboList);
        }

        [HttpGet]
        public async Task<List<CheckOneChqRechazadosDto>> GetChqRechazadosList(long id)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            List<CheckOneChqRechazados> dboList = await _checkOneChqRechazadosRepo.GetAllListAsync(t => t.CheckOneId == id && t.TenantId == tenantId);
            return ObjectMapper.Map<List<CheckOneChqRechazadosDto>>(dboList);
        }

        /// <summary>
        /// This is the only child list whose order is changed after loading.
        /// </summary>
        [HttpGet]
        public async Task<List<CheckOneImpuestosDto>> GetImpuestosList(long id)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            List<CheckOneImpuestos> dboList = await _checkOneImpuestosRepo.GetAllListAsync(t => t.CheckOneId == id && t.TenantId == tenantId);
            // The sort runs in memory after the query, putting the latest FechaInscripcion first.
            // OrderByDescending is stable, so rows with equal dates keep the order they were
            // loaded in.
            dboList = dboList.OrderByDescending(a => a.FechaInscripcion).ToList();
            return ObjectMapper.Map<List<CheckOneImpuestosDto>>(dboList);
        }

        [HttpGet]
        public async Task<List<CheckOneLegalesDto>> GetLegalesList(long id)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            List<CheckOneLegales> dboList = await _checkOneLegalesRepo.GetAllListAsync(t => t.CheckOneId == id && t.TenantId == tenantId);
            return ObjectMapper.Map<List<CheckOneLegalesDto>>(dboList);
        }

        [HttpGet]
        public async Task<List<CheckOneMarcasDto>> GetMarcasList(long id)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            List<CheckOneMarcas> dboList = await _checkOneMarcasRepo.GetAllListAsync(t => t.CheckOneId == id && t.TenantId == tenantId);
            return ObjectMapper.Map<List<CheckOneMarcasDto>>(dboList);
        }

        [HttpGet]
        public async Task<List<CheckOneNoticiasAdversasDto>> GetNoticiasAdversasList(long id)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            List<CheckOneNoticiasAdversas> dboList = await _checkOneNoticiasAdversasRepo.GetAllListAsync(t => t.CheckOneId == id && t.TenantId == tenantId);
            return ObjectMapper.Map<List<CheckOneNoticiasAdversasDto>>(dboList);
        }

        [HttpGet]
        public async Task<List<CheckOnePEPDto>> GetPEPList(long id)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            List<CheckOnePEP> dboList = await _checkOnePEPRepo.GetAllListAsync(t => t.CheckOneId == id && t.TenantId == tenantId);
            return ObjectMapper.Map<List<CheckOnePEPDto>>(dboList);
        }

        [HttpGet]
        public async Task<List<CheckOneQuiebrasDto>> GetQuiebrasList(long id)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            List<CheckOneQuiebras> dboList = await _checkOneQuiebrasRepo.GetAllListAsync(t => t.CheckOneId == id && t.TenantId == tenantId);
            return ObjectMapper.Map<List<CheckOneQuiebrasDto>>(dboList);
        }

        [HttpGet]
        public async Task<List<CheckOneRelConocidosDto>> GetRelConocidosList(long id)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            List<CheckOneRelConocidos> dboList = await _checkOneRelConocidosRepo.GetAllListAsync(t => t.CheckOneId == id && t.TenantId == tenantId);
            return ObjectMapper.Map<List<CheckOneRelConocidosDto>>(dboList);
        }

        [HttpGet]
        public async Task<List<CheckOneRelacionesDto>> GetRelacionesList(long id)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            List<CheckOneRelaciones> dboList = await _checkOneRelacionesRepo.GetAllListAsync(t => t.CheckOneId == id && t.TenantId == tenantId);
            return ObjectMapper.Map<List<CheckOneRelacionesDto>>(dboList);
        }

        [HttpGet]
        public async Task<List<CheckOneRelFamiliaresDto>> GetRelFamiliaresList(long id)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            List<CheckOneRelFamiliares> dboList = await _checkOneRelFamiliaresRepo.GetAllListAsync(t => t.CheckOneId == id && t.TenantId == tenantId);
            return ObjectMapper.Map<List<CheckOneRelFamiliaresDto>>(dboList);
        }

        [HttpGet]
        public async Task<List<CheckOneRelSociedadesDto>> GetRelSociedadesList(long id)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            List<CheckOneRelSociedades> dboList = await _checkOneRelSociedadesRepo.GetAllListAsync(t => t.CheckOneId == id && t.TenantId == tenantId);
            return ObjectMapper.Map<List<CheckOneRelSociedadesDto>>(dboList);
        }

        [HttpGet]
        public async Task<List<CheckOneSancionadoDto>> GetSancionadoList(long id)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            List<CheckOneSancionado> dboList = await _checkOneSancionadoRepo.GetAllListAsync(t => t.CheckOneId == id && t.TenantId == tenantId);
            return ObjectMapper.Map<List<CheckOneSancionadoDto>>(dboList);
        }

        [HttpGet]
        public async Task<List<CheckOneLicitacionesDto>> GetLicitacionesList(long id)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            List<CheckOneLicitaciones> dboList = await _checkOneLicitacionesRepo.GetAllListAsync(t => t.CheckOneId == id && t.TenantId == tenantId);
            return ObjectMapper.Map<List<CheckOneLicitacionesDto>>(dboList);
        }

        [HttpGet]
        public async Task<List<CheckOneSegurosDto>> GetSegurosList(long id)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            List<CheckOneSeguros> dboList = await _checkOneSegurosRepo.GetAllListAsync(t => t.CheckOneId == id && t.TenantId == tenantId);
            return ObjectMapper.Map<List<CheckOneSegurosDto>>(dboList);
        }

        [HttpGet]
        public async Task<List<CheckOneSujetoObligadoDto>> GetSujetoObligadoList(long id)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            List<CheckOneSujetoObligado> dboList = await _checkOneSujetoObligadoRepo.GetAllListAsync(t => t.CheckOneId == id && t.TenantId == tenantId);
            return ObjectMapper.Map<List<CheckOneSujetoObligadoDto>>(dboList);
        }

        [HttpGet]
        public async Task<List<CheckOneTerrorismoDto>> GetTerrorismoList(long id)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            List<CheckOneTerrorismo> dboList = await _checkOneTerrorismoRepo.GetAllListAsync(t => t.CheckOneId == id && t.TenantId == tenantId);
            return ObjectMapper.Map<List<CheckOneTerrorismoDto>>(dboList);
        }

        /// <summary>
        /// Asks the remote service for the "PRI" data reference of the given value, then reads the
        /// returned JSON as an array of PredictorReponse before mapping it. If the body is not a
        /// JSON array in that shape, Json.NET throws and the exception reaches the caller.
        /// </summary>
        [HttpGet]
        public async Task<List<CheckOnePredictorIngresoDTO>> GetPredictorIngresoList(string valPRI)
        {
            string PredictorIngresoCat = await GetCategoriaList(valPRI, "PRI");
            List<PredictorReponse> categoriaResponse = JsonConvert.DeserializeObject<List<PredictorReponse>>(PredictorIngresoCat);
            return ObjectMapper.Map<List<CheckOnePredictorIngresoDTO>>(categoriaResponse);
        }

        /// <summary>
        /// Same flow as the predictor lookup, but with the "CMI" reference code and CMIReponse
        /// items.
        /// </summary>
        [HttpGet]
        public async Task<List<CheckOneIngresoComprDTO>> GetCMIList(string valCMI)
        {
            string cmiCat = await GetCategoriaList(valCMI, "CMI");
            List<CMIReponse> categoriaResponse = JsonConvert.DeserializeObject<List<CMIReponse>>(cmiCat);
            return ObjectMapper.Map<List<CheckOneIngresoComprDTO>>(categoriaResponse);
        }

        /// <summary>
        /// Same flow again, with the "STB" reference code and SituacionBCRAReponse items.
        /// </summary>
        [HttpGet]
        public async Task<List<CheckOneSitBCRADTO>> GetSTBList(string valSTB)
        {
            string stbCat = await GetCategoriaList(valSTB, "STB");
            List<SituacionBCRAReponse> categoriaResponse = JsonConvert.DeserializeObject<List<SituacionBCRAReponse>>(stbCat);
            return ObjectMapper.Map<List<CheckOneSitBCRADTO>>(categoriaResponse);
        }
        /// <summary>
        /// Shared by the three category lookups. It builds a fresh client for each call and logs in
        /// every time, so each lookup makes two remote requests. Failed requests are turned into
        /// plain exceptions that carry only a message.
        /// </summary>
        [HttpGet]
        private async Task<string> GetCategoriaList(string value, string dataReference)
        {
            // The endpoint address and credentials are application-level settings, so every tenant
            // uses the same remote account. The three reads run one after another.
            var config = new ExternalServiceEndpoint()
            {
                BaseUri = await SettingManager.GetSettingValueForApplicationAsync("Cho.Cho.BaseUri"),
                UserName = await SettingManager.GetSettingValueForApplicationAsync("Cho.Cho.UserName"),
                Password = await SettingManager.GetSettingValueForApplicationAsync("Cho.Cho.Password")
            };
            // If any value is empty or whitespace, the method stops before any network call and
            // throws ConfigurationException with the localized not-configured message.
            if (
            string.IsNullOrWhiteSpace(config.BaseUri) ||
            string.IsNullOrWhiteSpace(config.UserName) ||
            string.IsNullOrWhiteSpace(config.Password)
            )
            {
                throw new ConfigurationException(L("Cho.Notif.CheckOneApiNotConfigured"));
            }
            // The client receives the service's own logger and localization manager together with
            // the endpoint built above.
            var client = new CheckOneClient(Logger, LocalizationManager, config);

            try
            {
                // Ejecutar llamada a CHO
                CHOLoginResponse response = await client.LoginAsync();
                // The token from the login response's Success part authorizes the data request.
                // The response body is returned as a string so that each caller can deserialize it
                // into its own type.
                var categoriaCHOResponse = await client.GetDataReferenceAsync(value, dataReference, response.Success.Token);
                return categoriaCHOResponse;
            }
            catch (StatusCodeException e)
            {
                // Only StatusCodeException is caught. Any other exception, including failures
                // during login, propagates unchanged. Among status codes, only 400 gets the
                // detailed message extraction.
                if (e.StatusCode == (int)HttpStatusCode.BadRequest)
                {
                    // When an error body is present, this takes the first detail's message. With
                    // no error body or no details, the result is null and the fallback below is
                    // used.
                    var ErrorCheckOne = e.Error?.Details.FirstOrDefault()?.Message;
                    if (ErrorCheckOne != null)
                    {
                        // The detail message is parsed as JSON into CheckOneAPIError. If the text
                        // is not valid JSON, Json.NET throws a reader exception, and that
                        // exception escapes in place of the wrapped one.
                        var CheckOneError = (CheckOneAPIError?)JsonConvert.DeserializeObject(ErrorCheckOne, typeof(CheckOneAPIError));
                        if (!string.IsNullOrWhiteSpace(CheckOneError?.error))
                        {
                            // Example: a detail message of {"error":"x"} produces Exception("x").
                            // The status code is lost, so callers see only the text.
                            throw new Exception(CheckOneError.error);
                        }
                        else
                        {
                            // The detail parsed, but its error field is blank or missing, so the
                            // status exception's own message is used.
                            throw new Exception(e.Message);
                        }
                    }
                    else
                    {
                        // A 400 response that carried no detail message falls back to the status
                        // exception's message.
                        throw new Exception(e.Message);
                    }

                }
                else
                {
                    // Any non-400 status is also reduced to a plain Exception with the original
                    // message.
                    throw new Exception(e.Message);
                }
            }
        }

    }
}
