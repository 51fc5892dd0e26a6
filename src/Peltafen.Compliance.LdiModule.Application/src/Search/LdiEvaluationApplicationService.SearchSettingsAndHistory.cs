/*
 * Serves the search screen: it fetches "more information" history from an Elasticsearch gateway
 * with timing and usage recording, exports screen data to a PDF through the temporary file cache,
 * and builds search settings and user tags. GetMoreInformationHistory measures its work by
 * subscribing closures to the search service's duration events and records a ServiceUsage in its
 * finally block, whatever the outcome. Search configuration options are built by
 * InitSearchConfigurationOption, which both GetSearchConfigurationsAsync and GetSearchSettings
 * call. Stored source selections are matched against the sources passed in, and an empty result
 * falls back to all of them.
 */
using Abp.Application.Features;
using Abp.Configuration;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.LdiModule.SearchEngines;
using Peltafen.Compliance.SettingsModels;

namespace Peltafen.Compliance.LdiModule.Search
{
    public partial class LdiEvaluationApplicationService : LdiApplicationServiceBase, ILdiEvaluationApplicationService
    {
        [HttpGet]
        public async Task<MoreInformationHistoryOutput> GetMoreInformationHistory(string grupoId)
        {
            // Blank input is rejected before the stopwatch or usage record exist, so such calls
            // register no usage.
            if (string.IsNullOrWhiteSpace(grupoId))
            {
                throw new UserFriendlyException(L("Ldi.ArgumentNullOrEmpty") + ": grupoId");
            }

            // Started before the tenant lookup, so OverallDuration set in finally covers the
            // tenant lookup, settings load and gateway call.
            var overallStopwatch = new System.Diagnostics.Stopwatch();
            overallStopwatch.Start();

            int tenantId = GetCurrentTenantIdOrCrash();
            var tenant = await _tenantManager.GetByIdAsync(tenantId);
            // For example, tenancy name "Acme" gives the index name "ldi_acme".
            var clientIndexName = $"ldi_{tenant.TenancyName?.ToLower()}";

            // StatusCode starts at 200 and is overwritten only in the catch blocks, so a
            // successful call is recorded as 200.
            var serviceUsage = new ServiceUsage
            {
                Kind = LdiServiceKind.SearchEngine_Gateway_GetMoreInfoHistory,
                Caller = $"{GetType().Name}.GetMoreInformationHistory",
                UserId = AbpSession.UserId,
                TenantId = tenantId,
                StatusCode = 200,
                UserAgent = "LdiModule LdiEvaluationApplicationService (OnLine Search) GetMoreInformationHistory"
            };

            // Each handler adds to its total and treats null as 0, so repeated events add up. For
            // example, gateway events of 120 ms and 30 ms give GatewayDuration 150.
            StopwatchEventHandler preparationHandler = (sender, e) => serviceUsage.PreparationDuration = (serviceUsage.PreparationDuration ?? 0) + e.ElapsedMilliseconds;
            StopwatchEventHandler gatewayHandler = (sender, e) => serviceUsage.GatewayDuration = (serviceUsage.GatewayDuration ?? 0) + e.ElapsedMilliseconds;
            StopwatchEventHandler processHandler = (sender, e) => serviceUsage.ProcessDuration = (serviceUsage.ProcessDuration ?? 0) + e.ElapsedMilliseconds;

            try
            {
                var elasticSettings = await GetElasticSearchSettingsAsync();
                // Any exception here, other than a StatusCodeException, reaches the generic catch
                // and is recorded as status 500.
                EnsureElasticSearchSearchSettings(elasticSettings);

                var es = new ElasticSearchService(Logger, LocalizationManager, new ExternalServiceEndpoint
                {
                    BaseUri = elasticSettings.BaseUri,
                    UserName = elasticSettings.UserName,
                    Password = elasticSettings.Password
                },
                    "ldi_excluidos",
                    clientIndexName);

                // The handlers are attached before the query runs so that its duration events
                // reach serviceUsage.
                es.PreparationDuration += preparationHandler;
                es.GatewayDuration += gatewayHandler;
                es.ProcessDuration += processHandler;

                var output = new MoreInformationHistoryOutput
                {
                    History = await es.GetMoreInformationHistoryAsync(grupoId),
                    Message = null
                };

                // Detaches the closures that capture serviceUsage once the history has been read.
                es.ProcessDuration -= processHandler;
                es.GatewayDuration -= gatewayHandler;
                es.PreparationDuration -= preparationHandler;

                return output;
            }
            catch (StatusCodeException ex)
            {
                serviceUsage.StatusCode = ex.StatusCode;

                Logger.Error("GetMoreInformationHistory failed with StatusCodeException.", ex);

                // For 404, 502 and 503, the caller gets a normal output with the exception message
                // and null History. Any other code becomes a generic user-friendly error. In both
                // cases the usage record keeps the original status code.
                if (ex.StatusCode == 404
                    || ex.StatusCode == 502
                    || ex.StatusCode == 503)
                {
                    return new MoreInformationHistoryOutput
                    {
                        Message = ex.Message,
                        History = null
                    };
                }

                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            catch (Exception ex)
            {
                // Failures without a status code are recorded as 500 before the generic error is
                // thrown.
                serviceUsage.StatusCode = 500;
                Logger.Error("GetMoreInformationHistory failed!", ex);

                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            finally
            {
                // Runs after a return or a throw, so usage is registered on every path once the
                // argument check has passed.
                overallStopwatch.Stop();
                serviceUsage.OverallDuration = overallStopwatch.ElapsedMilliseconds;
                await RegisterServiceUsageAsync(serviceUsage);
            }
        }

        [HttpPost]
        public async Task<FileDto> GetScreenDataAsPdf(OnLineEvaluationInput input)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            // The tenant's default time zone at user scope is handed to the exporter.
            var timezone = await _timeZoneService.GetDefaultTimezoneAsync(SettingScopes.User, tenantId);

            // The logo image path is resolved under the web root and passed to the exporter.
            var hostingImagePath = Path.Combine(_hostingEnvironment.WebRootPath, "Common", "Images", "peltafen-group.jpg");
            var service = new OnLineEvaluationExporterService(LocalizationManager, hostingImagePath, timezone);

            // The returned FileDto carries only the name, MIME type and token. The PDF bytes go
            // into the temporary file cache under that token, and the client fetches them in a
            // later request.
            var file = new FileDto(L("Ldi.GetScreenDataAsPdf") + ".pdf", "application/pdf");
            _tempFileCacheManager.SetFile(file.FileToken, service.ExportToPdf(input));

            return file;
        }

        private async Task<List<SearchConfigurationOption>> GetSearchConfigurationsAsync(int tenantId,
            List<HostSource> availableSources)
        {
            // Each of the tenant's configurations, in name order, is turned into an option against
            // the same list of available sources.
            var configurations = await _searchConfigurationRepo.GetAll()
                .Where(x => x.TenantId == tenantId)
                .OrderBy(x => x.Name)
                .ToListAsync();
            var options = new List<SearchConfigurationOption>(configurations.Count);

            foreach (var configuration in configurations)
            {
                options.Add(InitSearchConfigurationOption(availableSources, configuration));
            }

            return options;
        }

        public async Task<SearchViewModel> GetSearchSettings(long evaluationId)
        {
            int tenantId = GetCurrentTenantIdOrCrash();

            var vm = new SearchViewModel();
            // If the tenant has no default configuration, InitSearchConfigurationOption receives
            // null and returns the custom option.
            vm.Configuration = InitSearchConfigurationOption(GetAvailableSources(tenantId), GetDefaultSearchConfiguration(tenantId));
            // Each premium flag is a separate feature check for this tenant, awaited one after
            // another.
            vm.Features = new LdiPremiumFeatures
            {
                Boletines = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.Boletines"),
                Informes = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.Informes"),
                Noticias = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.Noticias"),

                PackColombia = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackColombia"),
                PackColombiaRF = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackColombiaRF"),
                PackColombiaRUES = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackColombiaRUES"),
                PackColombiaAJ = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackColombiaAJ"),
                PackColombiaCCR = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackColombiaCCR"),
                PackColombiaBDME = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackColombiaBDME"),
                PackColombiaRUAF = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackColombiaRUAF"),
                PackColombiaRUCOM = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackColombiaRUCOM"),
                PackColombiaDEF = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackColombiaDEF"),

                PackEcuadorPROJUD = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackEcuadorPROJUD"),
                PackEcuadorANTPEN = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackEcuadorANTPEN"),
                PackEcuadorGAFI = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackEcuadorGAFI"),

                PackArgentinaSO = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackArgentinaSO"),
                PackArgentinaDC = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackArgentinaDC"),
            };
            vm.IsServiceConfigured = await CheckIfServicesAreWellConfigured();
            // The evaluation is looked up only when services are configured and the id is
            // positive. An id of 0 leaves the view model without prefilled search data.
            if (vm.IsServiceConfigured && evaluationId > 0)
            {
                // A missing evaluation, one from another tenant and one with a NextEvaluationId
                // all produce the same error.
                var eval = await _evaluationRepo.GetAll()
                    .Where(x => x.Id == evaluationId && x.TenantId == tenantId && x.NextEvaluationId == null)
                    .FirstOrDefaultAsync();

                if (eval == null)
                {
                    throw new UserFriendlyException(L("Ldi.Evaluation.NotFoundOrInvalid"));
                }

                vm.EvaluationId = eval.Id;
                vm.SearchedName = eval.SearchedName;
                vm.SearchedDocument = eval.SearchedDocument;
                vm.SearchedIdTributaria = eval.SearchedIdTributaria;
            }

            return vm;
        }

        private List<HostSource> GetSources(int tenantId)
        {
            // Keeps enabled sources that are shared (TenantId 0) or owned by the tenant, excludes
            // the named one, and loads each source's Kind. This query runs synchronously.
            return HostSourceRepository.GetAll()
                .Include(x => x.Kind)
                .Where(x => x.IsEnabled && x.Name != "CLIENT_OWN_SOURCE"
                    && (x.TenantId == 0 || x.TenantId == tenantId))
                .ToList();
        }

        public async Task<TagDto[]> GetUserTags()
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            // Reading Value throws if the session has no user, so this method needs an
            // authenticated user.
            long userId = AbpSession.UserId.Value;

            var list = await _tagRepo.GetAll()
                .Where(e => e.UserId == userId && e.TenantId == tenantId)
                .OrderBy(x => x.Value)
                .ToListAsync();

            // Tags come back ordered by Value and are mapped as a whole array.
            return ObjectMapper.Map<TagDto[]>(list);
        }

        private SearchConfigurationOption InitSearchConfigurationOption(List<HostSource> availableSources,
            SearchConfiguration configuration)
        {
            // Without a stored configuration, the result is an unsaved custom option. It has Id 0,
            // similarity 95, inverse similarity 75, every available source and bulletins disabled.
            if (configuration == null)
            {
                return new SearchConfigurationOption
                {
                    Id = 0,
                    Name = L("Ldi.SearchConfiguration.Custom"),
                    IsDefault = false,
                    SourcesSearchConfiguration = new HostSourceSearchConfigurationDto
                    {
                        FactorSimilitud = 95,
                        FactorSimilitudInverso = 75,
                        RequireNameAndDocument = false,
                        Sources = ObjectMapper.Map<HostSourceDto[]>(availableSources)
                    },
                    BulletinsSearchConfiguration = new HostBulletinsSearchConfigurationDto
                    {
                        IsEnabled = false,
                        Fuzziness = 0,
                        CountryId = 0,
                        MaxResults = 0
                    }
                };
            }

            // Sources starts empty so the fallback below can tell when nothing was selected.
            // Bulletins start disabled and are replaced only by stored JSON.
            var option = new SearchConfigurationOption
            {
                Id = configuration.Id,
                Name = configuration.Name,
                IsDefault = configuration.IsDefault,
                SourcesSearchConfiguration = new HostSourceSearchConfigurationDto
                {
                    FactorSimilitud = configuration.FactorSimilitud,
                    FactorSimilitudInverso = configuration.FactorSimilitudInverso,
                    RequireNameAndDocument = configuration.RequireNameAndDocument,
                    Sources = Array.Empty<HostSourceDto>()
                },
                BulletinsSearchConfiguration = new HostBulletinsSearchConfigurationDto
                {
                    IsEnabled = false,
                    Fuzziness = 0,
                    CountryId = 0,
                    MaxResults = 0
                }
            };

            // Only the ids of the stored sources are used. The result keeps availableSources order
            // and drops ids that are no longer available. For example, stored ids [3, 9] with
            // available [1, 3, 5] give [3]. Malformed JSON is ignored.
            if (!string.IsNullOrWhiteSpace(configuration.SerializedSources))
            {
                try
                {
                    var assigned = System.Text.Json.JsonSerializer.Deserialize<HostSourceDto[]>(configuration.SerializedSources);
                    if (assigned?.Length > 0)
                    {
                        option.SourcesSearchConfiguration.Sources = availableSources
                            .Where(x => assigned.Any(assign => assign.Id == x.Id))
                            .Select(x => ObjectMapper.Map<HostSourceDto>(x))
                            .ToArray();
                    }
                }
                catch (System.Text.Json.JsonException)
                {
                }
            }

            // An empty selection means all sources. This covers missing, invalid and fully stale
            // stored data: for example, stored id [9] with available [1, 3, 5] yields all three.
            if (option.SourcesSearchConfiguration.Sources.Length == 0)
            {
                option.SourcesSearchConfiguration.Sources = ObjectMapper.Map<HostSourceDto[]>(availableSources);
            }

            // Valid stored JSON replaces the whole bulletins configuration. Invalid JSON leaves
            // the disabled defaults in place.
            if (!string.IsNullOrWhiteSpace(configuration.BulletinsSearchConfig))
            {
                try
                {
                    option.BulletinsSearchConfiguration = System.Text.Json.JsonSerializer.Deserialize<HostBulletinsSearchConfigurationDto>(configuration.BulletinsSearchConfig);
                }
                catch (System.Text.Json.JsonException)
                {
                }
            }

            return option;
        }
    }
}
