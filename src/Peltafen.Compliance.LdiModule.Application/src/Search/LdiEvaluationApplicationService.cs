/*
 * Supports evaluations on the tenant side. It checks that the settings of each external search
 * service are present, looks up a document's authority through the Elasticsearch client while
 * timing and recording that call, lists the advanced-search options filtered by tenant features,
 * and renders an evaluation's PDF certificate into the temporary file cache. The settings checks
 * all follow one pattern: add one detail per blank value to a single error, then throw a 503
 * StatusCodeException only if any detail was added. FindOneAutoridadDelDocumento validates the
 * Elasticsearch settings before it builds the client. GetCertificate loads the evaluation, its
 * clob data, its matches and the visible sources, all scoped to the current tenant, before passing
 * them to CertificateService.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Features;
using Abp.Authorization;
using Abp.Configuration;
using Abp.Domain.Repositories;
using Abp.EntityFrameworkCore.Uow;
using Abp.Localization;
using Abp.MultiTenancy;
using Abp.Runtime.Session;
using Abp.UI;
using Castle.Core.Logging;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.LdiModule.Certificates;
using Peltafen.Compliance.LdiModule.SearchEngines;
using Peltafen.Compliance.LdiModule.Settings;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.SettingsModels;
using Peltafen.Compliance.Storage;
using Peltafen.Compliance.Timing;

namespace Peltafen.Compliance.LdiModule.Search {
    /// <summary>
    /// Miscellaneous application service methods used during evaluations.
    /// </summary>
    [AbpAuthorize("Ldi.Tenant.Ui", "Ldi.Tenant.Ui.Search")]
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public partial class LdiEvaluationApplicationService : LdiApplicationServiceBase, ILdiEvaluationApplicationService {
        /// <summary>
        /// Represents the <c>User-Agent</c> value sent when invoking the backing search engine
        /// service.
        /// </summary>
        private const string UserAgentPrefix = "LdiModule " + nameof(LdiEvaluationApplicationService) + " (OnLine Search) ";

        /// <summary>
        /// Injected collaborators, each assigned once in the constructor and only read afterwards;
        /// the constructor stores them as given without checking for null.
        /// </summary>
        private readonly IWebHostEnvironment _hostingEnvironment;
        private readonly ITimeZoneService _timeZoneService;
        private readonly IFeatureChecker _featureChecker;
        private readonly ITempFileCacheManager _tempFileCacheManager;
        private readonly TenantManager _tenantManager;
        private readonly IRepository<SearchConfiguration, long> _searchConfigurationRepo;
        private readonly IRepository<HostBulletinsCountry> _hostBulletinsCountryRepo;
        private readonly IRepository<HostBulletinsCountryRegion> _hostBulletinsCountryRegionRepo;
        private readonly IRepository<HostBulletinsTerm> _hostBulletinsTermRepo;
        private readonly IRepository<Evaluation, long> _evaluationRepo;
        private readonly IRepository<EvaluationMatch, long> _evaluationMatchRepo;
        private readonly IRepository<EvaluationBulletin, long> _evaluationBulletinRepo;
        private readonly IRepository<Tag, long> _tagRepo;

        public LdiEvaluationApplicationService(
            IWebHostEnvironment hostingEnvironment,
            ITimeZoneService timeZoneService,
            IFeatureChecker featureChecker,
            ITempFileCacheManager tempFileChangeManager,
            TenantManager tenantManager,
            IRepository<SearchConfiguration, long> searchConfigurationRepo,
            IRepository<HostBulletinsCountry> hostBulletinsCountryRepo,
            IRepository<HostBulletinsCountryRegion> hostBulletinsCountryRegionRepo,
            IRepository<HostBulletinsTerm> hostBulletinsTermRepo,
            IRepository<Evaluation, long> evaluationRepo,
            IRepository<EvaluationMatch, long> evaluationMatchRepo,
            IRepository<EvaluationBulletin, long> evaluationBulletinRepo,
            IRepository<Tag, long> tagRepo) {
            this._hostingEnvironment = hostingEnvironment;
            this._timeZoneService = timeZoneService;
            this._featureChecker = featureChecker;
            this._tempFileCacheManager = tempFileChangeManager;
            this._tenantManager = tenantManager;
            this._searchConfigurationRepo = searchConfigurationRepo;
            this._hostBulletinsCountryRepo = hostBulletinsCountryRepo;
            this._hostBulletinsCountryRegionRepo = hostBulletinsCountryRegionRepo;
            this._hostBulletinsTermRepo = hostBulletinsTermRepo;
            this._evaluationRepo = evaluationRepo;
            this._evaluationMatchRepo = evaluationMatchRepo;
            this._evaluationBulletinRepo = evaluationBulletinRepo;
            this._tagRepo = tagRepo;
        }

        /// <summary>
        /// Checks that the settings of the search engine services are configured.
        /// </summary>
        /// <returns>
        /// True, when the services' settings are complete; otherwise, false.
        /// </returns>
        private async Task<bool> CheckIfServicesAreWellConfigured() {
            // Bulletins settings are checked before Elasticsearch settings, so if the first check
            // throws, the Elasticsearch settings are never read. Only ApplicationException is
            // turned into false here; any other exception type escapes to the caller.
            try {
                EnsureBulletinsSearchSettings(await this.GetBulletinsSearchSettingsAsync());
                EnsureElasticSearchSearchSettings(await this.GetElasticSearchSettingsAsync());
            } catch (ApplicationException) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each of the three values that is null, empty or whitespace adds one detail. For example,
        /// a blank UserName and Password give one 503 exception carrying two details, so every
        /// missing value is reported at once rather than only the first.
        /// </summary>
        private void EnsureBulletinsSearchSettings(ExternalServiceEndpoint settings) {
            string locationStr = this.GetType().Name + ".EnsureBulletinsSearchSettings";
            Errors.Error error = new Errors.Error {
                Code = "ServiceUnavailable",
                Target = nameof(EnsureBulletinsSearchSettings),
                Message = this.L("Ldi.MissingBulletinsSearchSettings")
            };

            if (string.IsNullOrWhiteSpace(settings.BaseUri)) {
                error.Details.Add(
                    new Errors.Error {
                        Message = "Missing setting: Ldi.BO.Endpoint"
                    }
                );
            }

            if (string.IsNullOrWhiteSpace(settings.UserName)) {
                error.Details.Add(
                    new Errors.Error {
                        Message = "Missing setting: Ldi.BO.UserName"
                    }
                );
            }

            if (string.IsNullOrWhiteSpace(settings.Password)) {
                error.Details.Add(
                    new Errors.Error {
                        Message = "Missing setting: Ldi.BO.Password"
                    }
                );
            }

            if (error.Details.Count > 0) {
                throw new StatusCodeException(error, 503, locationStr);
            }
        }

        /// <summary>
        /// Same pattern as the bulletins check, plus a fourth check on IndexName, because the
        /// Elasticsearch client is built with that index name as well as the credentials.
        /// </summary>
        private void EnsureElasticSearchSearchSettings(ElasticSeachSettings settings) {
            string locationStr = this.GetType().Name + ".EnsureElasticSearchSearchSettings";
            Errors.Error error = new Errors.Error {
                Code = "ServiceUnavailable",
                Target = nameof(EnsureElasticSearchSearchSettings),
                Message = this.L("Ldi.MissingElasticSearchSearchSettings")
            };

            if (string.IsNullOrWhiteSpace(settings.BaseUri)) {
                error.Details.Add(
                    new Errors.Error {
                        Message = "Missing setting: Ldi.ES.Endpoint"
                    }
                );
            }

            if (string.IsNullOrWhiteSpace(settings.UserName)) {
                error.Details.Add(
                    new Errors.Error {
                        Message = "Missing setting: Ldi.ES.UserName"
                    }
                );
            }

            if (string.IsNullOrWhiteSpace(settings.Password)) {
                error.Details.Add(
                    new Errors.Error {
                        Message = "Missing setting: Ldi.ES.Password"
                    }
                );
            }

            if (string.IsNullOrWhiteSpace(settings.IndexName)) {
                error.Details.Add(
                    new Errors.Error {
                        Message = "Missing setting: Ldi.ES.IndexName"
                    }
                );
            }

            if (error.Details.Count > 0) {
                throw new StatusCodeException(error, 503, locationStr);
            }
        }

        /// <summary>
        /// Only the endpoint is required here; blank user name or password values are not checked
        /// and cause no error.
        /// </summary>
        private void EnsureInformacionFiscalSearchSettings(ExternalServiceEndpoint settings) {
            string locationStr = this.GetType().Name + ".EnsureInformacionFiscalSearchSettings";
            Errors.Error error = new Errors.Error {
                Code = "ServiceUnavailable",
                Target = nameof(EnsureInformacionFiscalSearchSettings),
                Message = this.L("Ldi.MissingInfoFiscalSearchSettings")
            };

            if (string.IsNullOrWhiteSpace(settings.BaseUri)) {
                error.Details.Add(
                    new Errors.Error {
                        Message = "Missing setting: Ldi.IF.Endpoint"
                    }
                );
            }

            if (error.Details.Count > 0) {
                throw new StatusCodeException(error, 503, locationStr);
            }
        }

        /// <summary>
        /// Checks endpoint, user name and password like the bulletins check, each blank value
        /// adding its own detail before the single 503 is thrown.
        /// </summary>
        private void EnsureMoreInformationSearchSettings(ExternalServiceEndpoint settings) {
            string locationStr = this.GetType().Name + ".EnsureMoreInformationSearchSettings";
            Errors.Error error = new Errors.Error {
                Code = "ServiceUnavailable",
                Target = nameof(EnsureMoreInformationSearchSettings),
                Message = this.L("Ldi.MissingMoreInfoSearchSettings")
            };

            if (string.IsNullOrWhiteSpace(settings.BaseUri)) {
                error.Details.Add(
                    new Errors.Error {
                        Message = "Missing setting: Ldi.MI.Endpoint"
                    }
                );
            }

            if (string.IsNullOrWhiteSpace(settings.UserName)) {
                error.Details.Add(
                    new Errors.Error {
                        Message = "Missing setting: Ldi.MI.UserName"
                    }
                );
            }

            if (string.IsNullOrWhiteSpace(settings.Password)) {
                error.Details.Add(
                    new Errors.Error {
                        Message = "Missing setting: Ldi.MI.Password"
                    }
                );
            }

            if (error.Details.Count > 0) {
                throw new StatusCodeException(error, 503, locationStr);
            }
        }

        /// <summary>
        /// Gets the 'Autoridad del Documento' for this document.
        /// </summary>
        [HttpGet]
        public async Task<IgjAutoridad> FindOneAutoridadDelDocumento(string numeroDocumento, string tipoDocumento) {
            // Invalid input is rejected before the stopwatch and usage record exist, so a rejected
            // request registers no service usage.
            if (string.IsNullOrWhiteSpace(numeroDocumento) || string.IsNullOrWhiteSpace(tipoDocumento)) {
                throw new UserFriendlyException(this.L("Ldi.InvalidRequest"));
            }

            Stopwatch sw = new Stopwatch();
            sw.Start();

            // The per-tenant index name is "ldi_" plus the lower-cased tenancy name; for example,
            // tenancy name "Demo" gives "ldi_demo". A null tenancy name makes the concatenation
            // yield just "ldi_".
            int tenantId = this.GetCurrentTenantIdOrCrash();
            Tenant tenant = await this._tenantManager.GetByIdAsync(tenantId);
            string clientIndexName = "ldi_" + tenant.TenancyName?.ToLower();

            // StatusCode starts at 200 and stays there on success; each catch block below
            // overwrites it before the finally block records the usage.
            ServiceUsage usage = new ServiceUsage {
                Kind = LdiServiceKind.ElasticSearchGetAutoridadDelDocumento,
                Caller = this.GetType().Name + ".FindOneAutoridadDelDocumento",
                UserId = this.AbpSession.UserId,
                TenantId = tenantId,
                StatusCode = 200,
                UserAgent = UserAgentPrefix + nameof(FindOneAutoridadDelDocumento)
            };

            // The three handlers add the client's reported milliseconds to the running totals,
            // treating a null total as 0, so repeated events from the client accumulate instead of
            // replacing each other.
            StopwatchEventHandler preparationDuration = new StopwatchEventHandler((sender, e) => {
                usage.PreparationDuration = (usage.PreparationDuration ?? 0) + e.ElapsedMilliseconds;
            });

            StopwatchEventHandler gatewayDuration = new StopwatchEventHandler((sender, e) => {
                usage.GatewayDuration = (usage.GatewayDuration ?? 0) + e.ElapsedMilliseconds;
            });

            StopwatchEventHandler processDuration = new StopwatchEventHandler((sender, e) => {
                usage.ProcessDuration = (usage.ProcessDuration ?? 0) + e.ElapsedMilliseconds;
            });

            try {
                //
                // 1st Step: Get dependencies
                //
                Stopwatch step = new Stopwatch();
                step.Start();
                ElasticSeachSettings settings = await this.GetElasticSearchSettingsAsync();
                EnsureElasticSearchSearchSettings(settings);
                step.Stop();
                // This sets the preparation time spent reading and validating settings. Any
                // PreparationDuration events the client raises later are added on top by the
                // handler.
                usage.PreparationDuration = step.ElapsedMilliseconds;

                //
                // 2nd Step: IMPORTANT! [Do] call the search microservice
                //
                ElasticSearchService client = new ElasticSearchService(this.Logger, this.LocalizationManager,
                    new ExternalServiceEndpoint {
                        BaseUri = settings.BaseUri,
                        UserName = settings.UserName,
                        Password = settings.Password
                    },
                    settings.IndexName,
                    clientIndexName
                );

                // Handlers are attached before the search call so that all timing events raised
                // during it reach the usage record.
                client.PreparationDuration += preparationDuration;
                client.GatewayDuration += gatewayDuration;
                client.ProcessDuration += processDuration;

                // This call is synchronous: it runs on the current thread inside the async method.
                IgjAutoridad result = client.FindOneAutoridadDelDocumento(numeroDocumento, tipoDocumento);

                //
                // 3rd Step: Return the results
                //
                client.ProcessDuration -= processDuration;
                client.GatewayDuration -= gatewayDuration;
                client.PreparationDuration -= preparationDuration;

                return result;
            } catch (ArgumentException ex) {
                // Argument errors from the client are reported as 400, and their message is passed
                // straight to the user.
                usage.StatusCode = 400; // Bad request

                this.Logger.Error($"{nameof(FindOneAutoridadDelDocumento)} failed with ArgumentException.", ex);
                throw new UserFriendlyException(ex.Message);
            } catch (StatusCodeException ex) {
                // The status code carried by the exception, such as the 503 from a failed settings
                // check, is recorded. The user only sees a generic message that points to the log.
                usage.StatusCode = ex.StatusCode;

                this.Logger.Error($"{nameof(FindOneAutoridadDelDocumento)} failed with StatusCodeException.");
                this.Logger.Error(ex.ToString());

                throw new UserFriendlyException(this.L("Ldi.RequestFailedSeeLog"));
            } catch (UserFriendlyException ex) {
                // A UserFriendlyException is rethrown unchanged, so its own message reaches the
                // user; only the recorded status is forced to 500.
                usage.StatusCode = 500;

                this.Logger.Error($"{nameof(FindOneAutoridadDelDocumento)} failed with UserFriendlyException.", ex);
                throw;
            } catch (Exception ex) {
                // Any other failure is recorded as 500 and hidden behind the generic localized
                // message.
                usage.StatusCode = 500;

                this.Logger.Error($"{nameof(FindOneAutoridadDelDocumento)} failed!", ex);
                throw new UserFriendlyException(this.L("Ldi.RequestFailedSeeLog"));
            } finally {
                // Runs on success and on every failure path, so each request that gets past
                // validation registers its overall time and final status code.
                sw.Stop();
                usage.OverallDuration = sw.ElapsedMilliseconds;
                await this.RegisterServiceUsageAsync(usage);
            }
        }

        /// <summary>
        /// Gets the list of advanced search options (<see cref="AdvancedSearchViewModel"/>).
        /// </summary>
        [HttpGet]
        public async Task<AdvancedSearchViewModel> GetAdvancedSearchOptions() {
            // The tenant id taken from the session is used only for filtering the sources by
            // feature.
            int tenantId = this.AbpSession.GetTenantId();

            // The usage count shown is for the ElasticSearch0 service kind, and DefaultSource is
            // sent as a caption rather than as a source object.
            return new AdvancedSearchViewModel {
                OnLineSearchUsageCount = await this.GetServiceUsageCountAsync(LdiServiceKind.ElasticSearch0),
                NameSynonyms = await this.GetNameSynonymsAsync(),
                Modes = this.GetModes(),
                Sources = this.ObjectMapper.Map<List<HostSourceDto>>(this.GetAvailableSources(tenantId)),
                DefaultSource = Consts.DefaultSource.Caption
            };
        }

        /// <summary>
        /// Gets the list of available <see cref="HostSource"/>s. Their code property can be used to
        /// determine the endpoint to which to send the HTTP request.
        /// </summary>
        private List<HostSource> GetAvailableSources(int tenantId) {
            // A source is kept when it names no required feature, or when that feature is enabled
            // for the tenant. The result is sorted by caption, so the order does not depend on how
            // GetSources returns them.
            return this.GetSources(tenantId)
                .Where(x => String.IsNullOrWhiteSpace(x.RequiredFeature) || this._featureChecker.IsEnabled(tenantId, x.RequiredFeature))
                .OrderBy(x => x.Caption)
                .ToList();
        }

        /// <summary>
        /// Values are read at application scope with the fallback flag set to false, so no default
        /// values are filled in. EnsureBulletinsSearchSettings is what turns blank values into an
        /// error.
        /// </summary>
        private async Task<ExternalServiceEndpoint> GetBulletinsSearchSettingsAsync() {
            return new ExternalServiceEndpoint {
                BaseUri = await this.SettingManager.GetSettingValueForApplicationAsync("Ldi.BO.Endpoint", false),
                UserName = await this.SettingManager.GetSettingValueForApplicationAsync("Ldi.BO.UserName", false),
                Password = await this.SettingManager.GetSettingValueForApplicationAsync("Ldi.BO.Password", false),
            };
        }

        [HttpPost]
        public async Task<Dto.FileDto> GetCertificate(CertificateInput input) {
            // The raw DbContext of the current unit of work is used only to read
            // EvaluationClobData, which is queried directly rather than through a repository.
            ComplianceDbContext cntx = this.UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            int tenantId = this.GetCurrentTenantIdOrCrash();

            // Filtering on both id and tenant means an evaluation owned by another tenant is
            // reported as not found. CreatedBy and EvaluatedBy are loaded eagerly for the
            // certificate.
            Evaluation evaluation = await this._evaluationRepo
                .GetAll()
                .Include(p => p.CreatedBy)
                .Include(p => p.EvaluatedBy)
                .FirstOrDefaultAsync(x => x.Id == input.EvaluationId && x.TenantId == tenantId);

            if (evaluation == null) {
                throw new UserFriendlyException(this.L("Ldi.Evaluation.NotFound"));
            }

            // Read without change tracking, since the clob data is only passed to the certificate
            // model. The result is null when no row exists.
            EvaluationClobData evaluationClobData = await cntx.EvaluationClobData
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.EvaluationId == evaluation.Id);

            List<EvaluationMatch> matches;

            // When the evaluation records zero matches, the query is skipped and an empty list is
            // used.
            if (evaluation.MatchCount == 0) {
                matches = new List<EvaluationMatch>(0);
            } else {
                // Source and SourceKind are loaded eagerly so that the certificate can show where
                // each match came from.
                matches = await this._evaluationMatchRepo
                    .GetAll()
                    .Include(x => x.Source)
                    .Include(x => x.SourceKind)
                    .Where(x => x.EvaluationId == evaluation.Id && x.TenantId == tenantId)
                    .ToListAsync();
            }

            // The stored MatchCount must equal the number of rows loaded. For example, MatchCount
            // 3 with only 2 rows found aborts the certificate instead of printing an incomplete
            // one.
            if (evaluation.MatchCount != matches.Count) {
                throw new UserFriendlyException(this.L("Ldi.OnLineEvaluationMatches.NotFound"));
            }

            // Map hosting sources, both protected and tenant (if any)

            List<HostSourceDto> sources = this.ObjectMapper.Map<List<HostSourceDto>>(
                HostSourceRepository
                    .GetAll()
                    .Include(x => x.Kind)
                    .Where(x => x.TenantId == 0 || x.TenantId == tenantId)
                    .ToList()
            );

            // Generate certificate
            string timezone = await this._timeZoneService.GetDefaultTimezoneAsync(SettingScopes.User, tenantId);

            // The logo image is resolved under the web root at Common/Images. The model bundles it
            // with the input, the evaluation, its clob data, the matches and the mapped sources.
            CertificateBuildModel model = new CertificateBuildModel(
                Path.Combine(this._hostingEnvironment.WebRootPath, "Common", "Images", "peltafen-group.jpg"),
                input,
                evaluation,
                evaluationClobData,
                matches,
                sources
            );

            // The certificate is rendered in the default time zone resolved at user scope for this
            // tenant.
            CertificateService service = new CertificateService(this.LocalizationManager, timezone);

            // The download name is the localized certificate title followed by the evaluation id
            // and ".pdf", served as application/pdf.
            Dto.FileDto fileDto = new Dto.FileDto(
                $"{this.L("Ldi.Certificate.Title")} {evaluation.Id}.pdf",
                "application/pdf"
            );
            // The rendered PDF bytes are stored in the temporary cache under the DTO's token. The
            // caller receives only the DTO and fetches the file by that token afterwards.
            this._tempFileCacheManager.SetFile(fileDto.FileToken, service.BuildPdfCertificate(model));

            return fileDto;
        }
    }
}
