/*
 * Exposes tenant-side HTTP endpoints under api/ldi that build PDF evaluation reports and query an
 * Elasticsearch-backed service. Failures come back as status-coded JSON results rather than thrown
 * exceptions. Each endpoint resolves the current tenant and loads tenant-scoped data through
 * repositories or the unit of work's ComplianceDbContext. An outer catch then maps
 * StatusCodeException, UserFriendlyException and other failures to 4xx or 5xx ObjectResults. The
 * search endpoint reads four application settings, validates them, wires duration events from
 * ElasticSearchService into a usage record, and registers that record in a finally block. Helpers
 * also resolve a tenant's own SQL connection from the host database and filter host sources by
 * tenant and feature.
 */
using Abp.Application.Features;
using Abp.Authorization;
using Abp.Data;
using Abp.Domain.Repositories;
using Abp.EntityFrameworkCore.Uow;
using Abp.UI;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.LdiModule.Certificates;
using Peltafen.Compliance.LdiModule.Search;
using Peltafen.Compliance.LdiModule.SearchEngines;
using Peltafen.Compliance.LdiModule.Settings;
using Peltafen.Compliance.SettingsModels;
using Peltafen.Compliance.Timing;
using TenantManager = Peltafen.Compliance.MultiTenancy.TenantManager;
using UserManager = Peltafen.Compliance.Authorization.Users.UserManager;

namespace Peltafen.Compliance.LdiModule.Api
{
    [Produces("application/json")]
    [Route("api/ldi")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [Abp.MultiTenancy.MultiTenancySide(Abp.MultiTenancy.MultiTenancySides.Tenant)]
    [Abp.Web.Models.DontWrapResult]
    public partial class LdiApiApplicationService : LdiApplicationServiceBase, ILdiApiApplicationService
    {
        /// <summary>
        /// Prepended to an endpoint name to form the Target of error responses, e.g.
        /// api/ldi/v1/FechaNovedad.
        /// </summary>
        private const string TargetPrefix = "api/ldi/v1/";
        private const string TargetPrefixV2 = "api/ldi/v2/";
        /// <summary>
        /// Resolves the host connection string, from which GetDbConnection looks up per-tenant
        /// connection strings.
        /// </summary>
        private readonly Abp.MultiTenancy.IDbPerTenantConnectionStringResolver _connectionStringResolver;
        private readonly IWebHostEnvironment _hostingEnvironment;
        private readonly ITimeZoneService _timeZoneService;
        private readonly IFeatureChecker _featureChecker;
        private readonly UserManager _userManager;
        private readonly TenantManager _tenantManager;
        private readonly IRepository<SearchConfiguration, long> _searchConfigurationRepo;
        private readonly IRepository<Evaluation, long> _evaluationRepo;
        private readonly IRepository<EvaluationMatch, long> _evaluationMatchRepo;

        public LdiApiApplicationService(
            Abp.MultiTenancy.IDbPerTenantConnectionStringResolver connectionStringResolver,
            IWebHostEnvironment hostingEnvironment,
            ITimeZoneService timeZoneService,
            IFeatureChecker featureChecker,
            UserManager userManager,
            TenantManager tenantManager,
            IRepository<SearchConfiguration, long> searchConfigurationRepo,
            IRepository<Evaluation, long> evaluationRepo,
            IRepository<EvaluationMatch, long> evaluationMatchRepo)
        {
            _connectionStringResolver = connectionStringResolver;
            _hostingEnvironment = hostingEnvironment;
            _timeZoneService = timeZoneService;
            _featureChecker = featureChecker;
            _userManager = userManager;
            _tenantManager = tenantManager;
            _searchConfigurationRepo = searchConfigurationRepo;
            _evaluationRepo = evaluationRepo;
            _evaluationMatchRepo = evaluationMatchRepo;
        }

        /// <summary>
        /// Carries over a previous evaluation's decision to a hit. It scans previous matches whose
        /// result is not Undefined, deserializes each stored response document as a Hit, and
        /// returns the first result whose Id equals hit.Id. It returns Undefined when previous is
        /// null, when no match has a decided result, or when no stored hit shares the Id.
        /// Deserialization happens on every call, so cost grows with the number of decided matches.
        /// </summary>
        private static EvaluationResultType ComputeMatchEvaluationResult(Evaluation previous, Hit hit)
        {
            if (previous != null
                && previous.Matches.Any(x => x.EvaluationResult != EvaluationResultType.Undefined))
            {
                foreach (var e in previous.Matches.Where(x => x.EvaluationResult != EvaluationResultType.Undefined))
                {
                    // Each stored match keeps its hit only as JSON, so identity is compared on the
                    // deserialized Id and not on the match row.
                    var h = JsonSerializer.Deserialize<Hit>(e.SerializedResponseDocument);
                    if (h.Id == hit.Id)
                    {
                        return e.EvaluationResult;
                    }
                }
            }

            return EvaluationResultType.Undefined;
        }

        /// <summary>
        /// Collects every missing Elasticsearch setting into the Details of one Error instead of
        /// stopping at the first, then throws a 503 StatusCodeException naming this method as
        /// caller. For example, a blank UserName and Password give one error with two details.
        /// Whitespace-only values count as missing.
        /// </summary>
        private void EnsureElasticSearchSearchSettings(ElasticSeachSettings settings)
        {
            var nameOfCaller = GetType().Name + ".EnsureElasticSearchSearchSettings";
            var err = new Error {Code = "ServiceUnavailable", Target = "EnsureSearchEngineSettings", Message = L("Ldi.MissingElasticSearchSearchSettings")};
            if (string.IsNullOrWhiteSpace(settings.BaseUri))
            {
                err.Details.Add(new Error {Message = "Missing setting: Ldi.ES.Endpoint"});
            }

            if (string.IsNullOrWhiteSpace(settings.UserName))
            {
                err.Details.Add(new Error {Message = "Missing setting: Ldi.ES.UserName"});
            }

            if (string.IsNullOrWhiteSpace(settings.Password))
            {
                err.Details.Add(new Error {Message = "Missing setting: Ldi.ES.Password"});
            }

            if (string.IsNullOrWhiteSpace(settings.IndexName))
            {
                err.Details.Add(new Error {Message = "Missing setting: Ldi.ES.IndexName"});
            }

            // Nothing is thrown when all four settings are present.
            if (err.Details.Count > 0)
            {
                throw new StatusCodeException(err, 503, nameOfCaller);
            }
        }

        /// <summary>
        /// Narrows GetHostSources to the sources the tenant may use. A source with a blank
        /// RequiredFeature is always kept; any other source is kept only if the tenant has that
        /// feature enabled. This filter runs in memory after the database query.
        /// </summary>
        private List<HostSource> GetAvailableSources(ComplianceDbContext cntx, int tenantId)
        {
            return GetHostSources(cntx, tenantId)
                .Where(x => string.IsNullOrWhiteSpace(x.RequiredFeature) || _featureChecker.IsEnabled(tenantId, x.RequiredFeature))
                .ToList();
        }

        /// <summary>
        /// Returns a connection for the tenant's database by reading the encrypted ConnectionString
        /// column of the tenant row from the host database. When that value is null, DBNull or
        /// blank, the closed host connection itself is returned. Otherwise the host connection is
        /// disposed and a new, unopened connection built from the decrypted string is returned. The
        /// caller owns the result and must open and dispose it.
        /// </summary>
        private SqlConnection GetDbConnection(int tenantId)
        {
            string encryptedConnectionString = null;
            var hostConnectionString = _connectionStringResolver.GetNameOrConnectionString(new Abp.Domain.Uow.ConnectionStringResolveArgs(Abp.MultiTenancy.MultiTenancySides.Host));
            // A blank host connection string stops the lookup before any connection is created.
            if (string.IsNullOrWhiteSpace(hostConnectionString))
            {
                throw new Exception("Configuration file should contain a connection string named 'Default'");
            }

            var dbc = new SqlConnection(ConnectionStringHelper.GetConnectionString(hostConnectionString));
            using (var cmd = dbc.CreateCommand())
            {
                try
                {
                    dbc.Open();
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = "select [ConnectionString] from [dbo].[AbpTenants] where [Id] = @id";
                    // A typed parameter keeps the tenant id out of the SQL text.
                    cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) {Value = tenantId});
                    var cte = cmd.ExecuteScalar();
                    cmd.Connection = null;
                    encryptedConnectionString = cte != null && cte is not DBNull ? Convert.ToString(cte) : null;
                }
                finally
                {
                    // Closed in finally so the host connection does not stay open if the query
                    // throws; the same object may still be returned below.
                    dbc.Close();
                }
            }

            // No tenant-specific string means the host connection is used for this tenant.
            if (string.IsNullOrWhiteSpace(encryptedConnectionString))
            {
                return dbc;
            }

            dbc.Dispose();
            return new SqlConnection(Abp.Runtime.Security.SimpleStringCipher.Instance.Decrypt(encryptedConnectionString));
        }

        /// <summary>
        /// Reads the four Elasticsearch settings at application scope. Values are not checked here,
        /// so callers pass the result to EnsureElasticSearchSearchSettings before use.
        /// </summary>
        private async Task<ElasticSeachSettings> GetElasticSearchSettingsAsync()
        {
            return new ElasticSeachSettings
            {
                BaseUri = await SettingManager.GetSettingValueForApplicationAsync("Ldi.ES.Endpoint", false),
                UserName = await SettingManager.GetSettingValueForApplicationAsync("Ldi.ES.UserName", false),
                Password = await SettingManager.GetSettingValueForApplicationAsync("Ldi.ES.Password", false),
                IndexName = await SettingManager.GetSettingValueForApplicationAsync("Ldi.ES.IndexName", false)
            };
        }

        /// <summary>
        /// Loads the evaluation with its creator and evaluator, filtered by the current tenant so
        /// an id belonging to another tenant yields 404. It then gathers clob data, matches and
        /// sources and renders a PDF certificate, returned as bytes with content type
        /// application/pdf.
        /// </summary>
        [HttpPost("v1/EvaluationReport")]
        [Abp.Authorization.AbpAuthorize("Ldi.Tenant.Api.Evaluate")]
        public async Task<ObjectResult> GetEvaluationReportAsync(EvaluationReportRequest request)
        {
            try
            {
                var tenantId = GetCurrentTenantIdOrCrash();
                var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();

                var evaluation = await _evaluationRepo.GetAll()
                    .Include(x => x.CreatedBy)
                    .Include(p => p.EvaluatedBy)
                    .FirstOrDefaultAsync(x => x.Id == request.EvaluationId && x.TenantId == tenantId);
                if (evaluation == null)
                {
                    throw new StatusCodeException(new Error { Code = "NotFound", Target = $"{TargetPrefix}GetEvaluationReport", Message = L("Ldi.Api.Evaluation.NotFound", request.EvaluationId) }, 404);
                }

                var evaluationClobData = await cntx.EvaluationClobData.AsNoTracking().FirstOrDefaultAsync(x => x.EvaluationId == evaluation.Id);
                List<EvaluationMatch> matches;
                // A stored MatchCount of zero skips the match query and passes an empty list to
                // the certificate.
                if (evaluation.MatchCount == 0)
                {
                    matches = new List<EvaluationMatch>(0);
                }
                else
                {
                    matches = await _evaluationMatchRepo.GetAll()
                        .Include(x => x.Source)
                        .Include(x => x.SourceKind)
                        .Where(x => x.EvaluationId == evaluation.Id)
                        .ToListAsync();
                }
                // Unlike GetHostSources, this query keeps disabled sources and CLIENT_OWN_SOURCE,
                // filtering only to rows with TenantId 0 or the current tenant.
                var sources = ObjectMapper.Map<List<HostSourceDto>>(HostSourceRepository.GetAll().Include(x => x.Kind).Where(x => x.TenantId == 0 || x.TenantId == tenantId).ToList());
                var timezoneIanaName = await _timeZoneService.GetDefaultTimezoneAsync(Abp.Configuration.SettingScopes.User, tenantId);
                var certificateLogoAbsolutePath = Path.Combine(_hostingEnvironment.WebRootPath, "Common", "Images", "peltafen-group.jpg");
                // The opinion is included only when the evaluation has a result other than
                // Undefined. Negative results are always included, and searched sources never are.
                var input = new CertificateInput
                {
                    EvaluationId = request.EvaluationId,
                    IncludeOpinion = evaluation.EvaluationResult != EvaluationResultType.Undefined,
                    IncludeNegativeResults = true,
                    IncludeSearchedSources = false
                };
                var buildModel = new CertificateBuildModel(certificateLogoAbsolutePath, input, evaluation, evaluationClobData, matches, sources);
                var certificateService = new CertificateService(LocalizationManager, timezoneIanaName);
                var response = new EvaluationReportResponse {ContentType = "application/pdf", FileContent = certificateService.BuildPdfCertificate(buildModel)};

                return new OkObjectResult(response);
            }
            catch (StatusCodeException ex)
            {
                // Expected failures such as the 404 above are logged as warnings and returned with
                // their own status code and Error body.
                Logger.Warn("GetEvaluationReportAsync failed with StatusCodeException", ex);
                return new ObjectResult(ex.Error) {StatusCode = ex.StatusCode};
            }
            catch (Exception ex)
            {
                // Any other exception becomes a 500 whose target names this endpoint.
                Logger.Error("GetEvaluationReportAsync failed!", ex);
                return InternalServerError(ex, $"{TargetPrefix}GetEvaluationReport");
            }
        }

        /// <summary>
        /// Calls ElasticSearchService.GetFechaNovedadAsync against the tenant's own index. It
        /// records a ServiceUsage entry with timings and the resulting status code.
        /// </summary>
        [HttpGet("v1/FechaNovedad")]
        [Abp.Authorization.AbpAuthorize("Ldi.Tenant.Api.SourcesSearch")]
        public async Task<ObjectResult> GetFechaNovedadAsync()
        {
            var nameOfCaller = GetType().Name + ".GetFechaNovedadAsync";
            try
            {
                var overall = new Stopwatch();
                overall.Start();
                var tenantId = GetCurrentTenantIdOrCrash();

                // StatusCode starts at 200. The inner catch blocks overwrite it before the finally
                // block registers the record.
                var usage = new ServiceUsage
                {
                    Kind = LdiServiceKind.FechaNovedad,
                    Caller = nameOfCaller,
                    UserId = AbpSession.UserId,
                    TenantId = tenantId,
                    StatusCode = 200
                };
                var tenant = await _tenantManager.GetByIdAsync(tenantId);
                // Per-tenant index name: tenancy name Acme gives ldi_acme, and a null tenancy name
                // gives just ldi_.
                var clientIndexName = "ldi_" + tenant.TenancyName?.ToLower();

                // Each handler adds the reported elapsed time to its usage field, treating null as
                // 0, so repeated events from the service accumulate.
                StopwatchEventHandler preparationDuration = (sender, e) => { usage.PreparationDuration = (usage.PreparationDuration ?? 0) + e.ElapsedMilliseconds; };
                StopwatchEventHandler gatewayDuration = (sender, e) => { usage.GatewayDuration = (usage.GatewayDuration ?? 0) + e.ElapsedMilliseconds; };
                StopwatchEventHandler processDuration = (sender, e) => { usage.ProcessDuration = (usage.ProcessDuration ?? 0) + e.ElapsedMilliseconds; };

                try
                {
                    var stw = new Stopwatch();
                    stw.Start();
                    var settings = await GetElasticSearchSettingsAsync();
                    EnsureElasticSearchSearchSettings(settings);
                    stw.Stop();
                    // Set directly before the handlers are attached, so later preparation events
                    // from the service add to this value instead of replacing it.
                    usage.PreparationDuration = stw.ElapsedMilliseconds;

                    var service = new ElasticSearchService(Logger, LocalizationManager, new ExternalServiceEndpoint
                    {
                        BaseUri = settings.BaseUri,
                        UserName = settings.UserName,
                        Password = settings.Password
                    }, settings.IndexName, clientIndexName);
                    service.PreparationDuration += preparationDuration;
                    service.GatewayDuration += gatewayDuration;
                    service.ProcessDuration += processDuration;
                    var response = await service.GetFechaNovedadAsync(string.Empty);
                    // Handlers are detached in reverse order once the call has returned.
                    service.ProcessDuration -= processDuration;
                    service.GatewayDuration -= gatewayDuration;
                    service.PreparationDuration -= preparationDuration;
                    return new OkObjectResult(response);
                }
                catch (StatusCodeException ex)
                {
                    // The inner catches only classify the failure for the usage record and
                    // rethrow; the outer catches build the HTTP response.
                    usage.StatusCode = ex.StatusCode;
                    throw;
                }
                catch (UserFriendlyException)
                {
                    // A UserFriendlyException counts as a client error (400), and any other
                    // exception as 500.
                    usage.StatusCode = 400;
                    throw;
                }
                catch (Exception)
                {
                    usage.StatusCode = 500;
                    throw;
                }
                finally
                {
                    // Runs on both success and failure, so any call that reaches the inner try is
                    // recorded with its overall duration, including settings lookup.
                    overall.Stop();
                    usage.OverallDuration = overall.ElapsedMilliseconds;
                    await RegisterServiceUsageAsync(usage);
                }
            }
            catch (StatusCodeException ex)
            {
                Logger.Warn("GetFechaNovedadAsync failed with StatusCodeException", ex);
                return new ObjectResult(ex.Error) {StatusCode = ex.StatusCode};
            }
            catch (UserFriendlyException ex)
            {
                // Returned as a 400 carrying the exception message.
                Logger.Warn("GetFechaNovedadAsync failed with UserFriendlyException.", ex);
                return BadRequest($"{TargetPrefix}FechaNovedad", ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Error("GetFechaNovedadAsync failed!", ex);
                return InternalServerError(ex, $"{TargetPrefix}FechaNovedad");
            }
        }

        /// <summary>
        /// Returns enabled host sources visible to the tenant, meaning rows with TenantId 0 or the
        /// tenant's own id. The one named CLIENT_OWN_SOURCE is excluded, and results are loaded
        /// untracked with their Kind.
        /// </summary>
        internal static List<HostSource> GetHostSources(ComplianceDbContext cntx, int tenantId)
        {
            return cntx.HostSources.AsNoTracking().Include(x => x.Kind).Where(x => x.IsEnabled && x.Name != "CLIENT_OWN_SOURCE" && (x.TenantId == 0 || x.TenantId == tenantId)).ToList();
        }
    }
}
