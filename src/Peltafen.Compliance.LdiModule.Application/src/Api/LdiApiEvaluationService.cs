/*
 * Runs the evaluations behind the Ldi API. Evaluate checks all persons first, then searches each
 * one and stores an Evaluation row, its search terms as JSON and one EvaluationMatch per hit. Each
 * new row is linked to the tenant's latest earlier evaluation of the same identification. The
 * per-person results are gathered into an ApiEvaluation and counted by result type after one final
 * save, and TransformToVM copies them into the answer. The two configuration lookups map the
 * tenant's stored configurations to serialized sources, keeping only host sources the tenant may
 * search. All work runs in the caller's current unit of work, whose database context is used
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Abp.Application.Features;
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.EntityFrameworkCore.Uow;
using Abp.Runtime.Session;
using Abp.Timing;
using Abp.UI;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.LdiModule.Configuration;
using Peltafen.Compliance.LdiModule.SearchEngines;
using Peltafen.Compliance.LdiModule.Settings;
using Peltafen.Compliance.SettingsModels;
using TenantManager = Peltafen.Compliance.MultiTenancy.TenantManager;

namespace Peltafen.Compliance.LdiModule.Api
{
    /// <summary>
    /// The evaluation behind the Ldi API's Evaluate: each person of the request is searched in the
    /// configuration's sources (the sources search, <see cref="ElasticSearchService"/>) and stored as an
    /// Ldi evaluation with its matches, chained to the person's previous evaluation as
    /// EvaluateV1Async/EvaluateV2Async do.
    /// </summary>
    public class LdiApiEvaluationService : DomainService
    {
        private readonly IRepository<SearchConfiguration, long> _searchConfigurationRepo;
        private readonly IRepository<Evaluation, long> _evaluationRepo;
        private readonly IRepository<EvaluationMatch, long> _evaluationMatchRepo;
        private readonly IFeatureChecker _featureChecker;
        private readonly TenantManager _tenantManager;
        /// <summary>
        /// Supplies the request's trace identifier, which becomes the evaluation's ScanRefNumber;
        /// outside an HTTP request that reference is null.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;

        public LdiApiEvaluationService(
            IRepository<SearchConfiguration, long> searchConfigurationRepo,
            IRepository<Evaluation, long> evaluationRepo,
            IRepository<EvaluationMatch, long> evaluationMatchRepo,
            IFeatureChecker featureChecker,
            TenantManager tenantManager,
            IHttpContextAccessor httpContextAccessor)
        {
            _searchConfigurationRepo = searchConfigurationRepo;
            _evaluationRepo = evaluationRepo;
            _evaluationMatchRepo = evaluationMatchRepo;
            _featureChecker = featureChecker;
            _tenantManager = tenantManager;
            _httpContextAccessor = httpContextAccessor;
            // Lets L(...) resolve the bad-request messages thrown by Evaluate from the Ldi
            // localization source.
            LocalizationSourceName = "Ldi";
        }

        /// <summary>
        /// Property-injected; both lookups, and Evaluate when no user is passed, take the tenant
        /// and user from this session.
        /// </summary>
        public IAbpSession AbpSession { get; set; } = NullAbpSession.Instance;

        /// <summary>
        /// The session tenant's configurations of that name (at most one), their sources limited to
        /// those the tenant may search.
        /// </summary>
        public async Task<List<ApiSearchConfiguration>> GetSearchConfigurationByName(string name)
        {
            var tenantId = AbpSession.GetTenantId();
            // Read without change tracking, since the rows are only mapped and never saved.
            var entities = await _searchConfigurationRepo.GetAll().AsNoTracking()
                .Where(x => x.TenantId == tenantId && x.Name == name)
                .ToListAsync();

            var result = new List<ApiSearchConfiguration>();
            // Each configuration is awaited in turn because each conversion queries the unit of
            // work's context, and EF Core does not allow concurrent operations on one context.
            foreach (var entity in entities)
            {
                result.Add(await ToApiSearchConfigurationAsync(entity, tenantId));
            }

            return result;
        }

        /// <summary>
        /// The session tenant's default configuration (null when it has none).
        /// </summary>
        public async Task<ApiSearchConfiguration> GetDefaultSearchConfigurationSource()
        {
            var tenantId = AbpSession.GetTenantId();
            // No order is given, so if more than one row is marked default, whichever the database
            // returns first is used.
            var entity = await _searchConfigurationRepo.GetAll().AsNoTracking()
                .FirstOrDefaultAsync(x => x.TenantId == tenantId && x.IsDefault);

            return entity == null ? null : await ToApiSearchConfigurationAsync(entity, tenantId);
        }

        /// <summary>
        /// Searches each entity in <paramref name="hostSources"/> and stores one evaluation per entity.
        /// applysSetting applies the configuration's RequireNameAndDocument; applyScoringEngine its
        /// similarity factors; applyNormalizerEngine normalizes the terms; enableLdiApi counts the
        /// evaluations as made from the API (else on line).
        /// </summary>
        public async Task<ApiEvaluation> Evaluate(
            User user,
            List<EvaluationEntity> entities,
            SearchConfigurationDto searchConfigurationDto,
            bool applysSetting,
            bool applyScoringEngine,
            bool applyNormalizerEngine,
            bool enableLdiApi,
            string ldiListStatus,
            string evaluationName,
            SqlServerApi source,
            ElasticSeachSettings elasticSettings,
            HostSourceDto[] hostSources,
            EvaluationRequest request)
        {
            // A passed user takes precedence over the session. For example, a user of tenant 5
            // evaluates for tenant 5, whatever tenant the session holds.
            var tenantId = user?.TenantId ?? AbpSession.GetTenantId();
            var userId = user?.Id ?? AbpSession.GetUserId();
            // A null list becomes empty. Such a request passes both checks, runs no search and
            // stores nothing. It returns an evaluation with Id 0, all counts 0 and an empty
            // InternalRefNumber.
            entities ??= new List<EvaluationEntity>();
            // Every person needs an identification, because it keys the chain of evaluations. Both
            // checks cover all persons before any search, so one bad person rejects the whole
            // batch with nothing stored.
            if (entities.Any(e => !e.Identification.IsPresent()))
            {
                throw new UserFriendlyException(L("Ldi.Api.EvaluateBadRequest.MissingIdentification"));
            }

            // A person must give at least one of name, document or tax id to search for.
            if (entities.Any(e => !e.Nombre.IsPresent() && !e.Documento.IsPresent() && !e.IdTributaria.IsPresent()))
            {
                throw new UserFriendlyException(L("Ldi.Api.BadRequest.EmptyTermsRequest"));
            }

            // The tenant is read only for its tenancy name, which is lower-cased and passed to the
            // search service beside the configured index. For example, tenancy Acme gives
            // ldi_acme, and a null tenancy name gives ldi_.
            var tenant = await _tenantManager.GetByIdAsync(tenantId);
            // Evaluate must run inside a unit of work. This context collects the search-terms rows
            // and runs the direct update on the previous evaluation.
            var context = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            // One search service is built per call and reused for every person; the endpoint and
            // index come from the passed settings, not from the configuration.
            var searchService = new ElasticSearchService(Logger, LocalizationManager, new ExternalServiceEndpoint
            {
                BaseUri = elasticSettings.BaseUri,
                UserName = elasticSettings.UserName,
                Password = elasticSettings.Password
            }, elasticSettings.IndexName, $"ldi_{tenant.TenancyName?.ToLower()}");
            var serviceKind = enableLdiApi ? LdiServiceKind.EvaluationFromApi : LdiServiceKind.OnLineEvaluation;
            // DatePerformed is taken once, so every row stored by this call shares the same
            // creation time. InternalRefNumber joins the trimmed identifications with commas; for
            // example, " A1 " and "B2" give "A1,B2".
            var evaluation = new ApiEvaluation
            {
                TenantId = tenantId,
                UserId = userId,
                Name = evaluationName,
                ScanRefNumber = _httpContextAccessor.HttpContext?.TraceIdentifier,
                InternalRefNumber = string.Join(",", entities.Select(e => e.Identification.Trim())),
                DatePerformed = Clock.Now.Truncate(),
                EvaluationSize = entities.Count,
                LdiListStatus = ldiListStatus,
                EntityType = request?.EntityType,
                SubscriptionLevel = request?.SubscriptionLevel,
                CountryOfOrigin = request?.CountryOfOrigin,
                VesselName = request?.VesselName,
                PortOfShipment = request?.PortOfShipment,
                PortOfDischarge = request?.PortOfDischarge,
                DepartureDate = request?.DepartureDate,
                ArrivalDate = request?.ArrivalDate
            };

            foreach (var entity in entities)
            {
                // The trimmed identification is both stored and used to find the previous
                // evaluation, so " A1" and "A1" continue the same chain.
                var identification = entity.Identification.Trim();
                // Without the normalizer the values are only trimmed, and without the scoring
                // engine both factors are 0. searchConfigurationDto is read only when
                // applyScoringEngine or applysSetting is set, so it may be null otherwise.
                // RequireNameAndDocument needs both the flag and the configuration's setting.
                var terms = new SourcesSearchTerms
                {
                    Name = applyNormalizerEngine ? entity.Nombre?.NormalizeNameForSearch() : entity.Nombre?.Trim(),
                    Document = applyNormalizerEngine ? entity.Documento?.NormalizeIdentificationForSearch() : entity.Documento?.Trim(),
                    IdTributaria = applyNormalizerEngine ? entity.IdTributaria?.NormalizeIdentificationForSearch() : entity.IdTributaria?.Trim(),
                    FactorSimilitud = applyScoringEngine ? searchConfigurationDto.FactorSimilitud : 0,
                    FactorSimilitudInverso = applyScoringEngine ? searchConfigurationDto.FactorSimilitudInverso : 0,
                    RequireNameAndDocument = applysSetting && searchConfigurationDto.RequireNameAndDocument,
                    Sources = hostSources
                };
                // The search runs synchronously, once per person, and its converter receives the
                // same terms. The response supplies the result flags, the counts and the hits used
                // below.
                var response = searchService.Search<EvaluationResponse, SourcesSearchResultConverter<EvaluationResponse>>(terms,
                    new SourcesSearchResultConverter<EvaluationResponse>(terms));

                // The previous evaluation is the tenant's row for this identification with no
                // NextEvaluationId, meaning the current end of that person's chain; null starts a
                // new chain.
                var previous = await _evaluationRepo.GetAll().AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Identification == identification && x.NextEvaluationId == null && x.TenantId == tenantId);
                // Names and documents are cut to 256 and 128 characters to fit their columns. The
                // manual result starts as Undefined until someone reviews it.
                var stored = new Evaluation
                {
                    PrevEvaluationId = previous?.Id,
                    TenantId = tenantId,
                    CreatedOnUtc = evaluation.DatePerformed,
                    CreatedById = userId,
                    ServiceKind = serviceKind,
                    Identification = identification,
                    SearchedName = terms.Name?.Trim().Ellipse(maxLength: 256),
                    SearchedDocument = terms.Document?.Trim().Ellipse(maxLength: 128),
                    SearchedIdTributaria = terms.IdTributaria?.Trim().Ellipse(maxLength: 128),
                    IncludesOwnSources = response.IncludesOwnSources,
                    MatchCount = response.MatchCount,
                    SystemResult = response.SystemResult,
                    EvaluationResult = EvaluationResultType.Undefined
                };
                // The insert returns the new id at once, because the search-terms row, the chain
                // update and every match row need it.
                stored.Id = await _evaluationRepo.InsertAndGetIdAsync(stored);
                // The exact terms searched are stored as JSON beside the evaluation. They are
                // added to the context and written no later than the final save.
                context.EvaluationClobData.Add(new EvaluationClobData
                {
                    TenantId = tenantId,
                    EvaluationId = stored.Id,
                    SerializedSourcesSearchRequest = JsonSerializer.Serialize(terms)
                });
                if (previous != null)
                {
                    // ExecuteUpdateAsync goes straight to the database, bypassing tracked changes,
                    // so the old row points to the new one immediately.
                    await context.Evaluations.Where(x => x.Id == previous.Id)
                        .ExecuteUpdateAsync(s => s.SetProperty(x => x.NextEvaluationId, stored.Id));
                }

                // A null Hits array is treated as no hits, leaving an evaluation with no match
                // rows.
                var hits = response.Hits ?? Array.Empty<Hit>();
                foreach (var hit in hits)
                {
                    // Each match keeps copies of the hit's key fields for querying, plus the hit's
                    // full JSON.
                    await _evaluationMatchRepo.InsertAsync(new EvaluationMatch
                    {
                        TenantId = tenantId,
                        EvaluationId = stored.Id,
                        EvaluationResult = EvaluationResultType.Undefined,
                        Score = hit.Score,
                        IsDocumentMatch = hit.IsDocumentMatch,
                        SourceId = hit.Fuente.Id,
                        SourceKindId = hit.Fuente.KindId,
                        Name = hit.Nombre,
                        Document = hit.Documento,
                        IdTributaria = hit.IdTributaria,
                        SerializedResponseDocument = JsonSerializer.Serialize(hit)
                    });
                    // The flat list pairs each hit with its person and evaluation id across all
                    // persons of the call.
                    evaluation.EntitiesMatches.Add(new ApiEntityMatch { EvaluationId = stored.Id, Entity = entity, Hit = hit });
                }

                // A document hit is a match, a name hit a potential match, no hit a cleared person.
                var resultType = response.SystemResult.HasFlag(MatchResult.FoundByDocument) ? MatchResult.Positive
                    : response.SystemResult.HasFlag(MatchResult.Found) ? MatchResult.Posible
                    : MatchResult.Negative;
                // Each person adds exactly one result of one of the three types, so the three
                // counts below always add up to the number of persons.
                evaluation.EntityResults.Add(new ApiEntityResult
                {
                    EvaluationId = stored.Id,
                    ResultType = resultType,
                    EntityProfile = entity,
                    PartialEntityRelated = hits,
                    PartialEntityComparison = new ApiEntityComparison
                    {
                        SystemResult = response.SystemResult,
                        MatchCount = response.MatchCount,
                        MaxScore = response.MaxScore,
                        MinScore = response.MinScore,
                        HasDocumentHits = response.HasDocumentHits,
                        IncludesOwnSources = response.IncludesOwnSources
                    }
                });
            }

            // One save flushes whatever the repositories and the context still hold for all
            // persons of the call.
            await CurrentUnitOfWork.SaveChangesAsync();

            // Id is the first person's evaluation id, or 0 when there were no persons; the view's
            // EvaluationIds lists them all.
            evaluation.Id = evaluation.EntityResults.FirstOrDefault()?.EvaluationId ?? 0;
            // For example, results Positive, Posible, Negative, Negative give MatchCount 1,
            // PotentialCount 1 and ResultCount 2.
            evaluation.MatchCount = evaluation.EntityResults.Count(r => r.ResultType == MatchResult.Positive);
            evaluation.PotentialCount = evaluation.EntityResults.Count(r => r.ResultType == MatchResult.Posible);
            evaluation.ResultCount = evaluation.EntityResults.Count(r => r.ResultType == MatchResult.Negative);
            // The stopwatch is read after saving, so the time includes the database writes; it is
            // null when the request has no stopwatch.
            evaluation.ProcessingTime = request?.StopWatch?.ElapsedMilliseconds;

            return evaluation;
        }

        /// <summary>
        /// Copies the evaluation into the answer shape, reusing the same result list. Entities and
        /// Count are not set here, so they keep their defaults of null and 0.
        /// </summary>
        public ApiEvaluationVm TransformToVM(ApiEvaluation evaluation)
        {
            return new ApiEvaluationVm
            {
                EvaluationId = evaluation.Id,
                EvaluationIds = evaluation.EntityResults.Select(r => r.EvaluationId).ToList(),
                Name = evaluation.Name,
                ScanRefNumber = evaluation.ScanRefNumber,
                InternalRefNumber = evaluation.InternalRefNumber,
                DatePerformed = evaluation.DatePerformed,
                ProcessingTime = evaluation.ProcessingTime,
                EvaluationSize = evaluation.EvaluationSize,
                ResultCount = evaluation.ResultCount,
                PotentialCount = evaluation.PotentialCount,
                MatchCount = evaluation.MatchCount,
                EntityType = evaluation.EntityType,
                SubscriptionLevel = evaluation.SubscriptionLevel,
                LdiListStatus = evaluation.LdiListStatus,
                CountryOfOrigin = evaluation.CountryOfOrigin,
                VesselName = evaluation.VesselName,
                PortOfShipment = evaluation.PortOfShipment,
                PortOfDischarge = evaluation.PortOfDischarge,
                DepartureDate = evaluation.DepartureDate,
                ArrivalDate = evaluation.ArrivalDate,
                EntitiesResults = evaluation.EntityResults
            };
        }

        /// <summary>
        /// The configuration's sources (stored as a JSON array of HostSourceDto) that are enabled and
        /// whose required feature the tenant has, as EvaluateV1Async/EvaluateV2Async keep them; each
        /// payload is the source as it stands now (with its kind).
        /// </summary>
        private async Task<ApiSearchConfiguration> ToApiSearchConfigurationAsync(SearchConfiguration entity, int tenantId)
        {
            // Only the ids of the stored sources are used; a configuration with no stored sources
            // yields an empty list.
            var configured = ObjectMapper.Map<SearchConfigurationDto>(entity).Sources ?? Array.Empty<HostSourceDto>();
            var ids = configured.Select(x => x.Id).ToList();
            // GetHostSources is static on the application service and receives this unit of work's
            // context. The result follows its order, not the configuration's, and drops ids the
            // tenant's host sources lack.
            var available = LdiApiApplicationService.GetHostSources(UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>(), tenantId)
                .Where(x => ids.Contains(x.Id))
                .ToList();
            var sources = new List<ApiSearchConfigurationSource>();
            foreach (var hostSource in available)
            {
                // A source with no required feature is always kept; one whose feature the tenant
                // lacks is silently dropped.
                if (hostSource.RequiredFeature.IsPresent() && !await _featureChecker.IsEnabledAsync(tenantId, hostSource.RequiredFeature))
                {
                    continue;
                }

                // Only PayloadVm is filled; Payload stays null until a reader deserializes it.
                sources.Add(new ApiSearchConfigurationSource { PayloadVm = JsonSerializer.Serialize(ObjectMapper.Map<HostSourceDto>(hostSource)) });
            }

            return new ApiSearchConfiguration { Sources = sources };
        }
    }

    public class ApiSearchConfiguration
    {
        public List<ApiSearchConfigurationSource> Sources { get; set; }
    }

    /// <summary>
    /// A source of a configuration: its JSON as stored for the view (PayloadVm) and, once read, the source.
    /// </summary>
    public class ApiSearchConfigurationSource
    {
        public string PayloadVm { get; set; }

        /// <summary>
        /// Null as built by ToApiSearchConfigurationAsync.
        /// </summary>
        public HostSourceDto Payload { get; set; }
    }

    public class MatchScore
    {
        /// <summary>
        /// Set straight from the hit's Score, with no scaling.
        /// </summary>
        public double Percentage { get; set; }
    }

    /// <summary>
    /// One hit of one person of the evaluation.
    /// </summary>
    public class ApiEntityMatch
    {
        public long EvaluationId { get; set; }

        public EvaluationEntity Entity { get; set; }

        public Hit Hit { get; set; }

        /// <summary>
        /// The hit's score (0 to 100; 100 for a document hit) as a percentage.
        /// </summary>
        public MatchScore CalculateMatchScore() => new MatchScore { Percentage = Hit.Score };
    }

    /// <summary>
    /// The search response's figures for one person, copied unchanged.
    /// </summary>
    public class ApiEntityComparison
    {
        public MatchResult SystemResult { get; set; }

        public int MatchCount { get; set; }

        public int MaxScore { get; set; }

        public int MinScore { get; set; }

        public bool HasDocumentHits { get; set; }

        public bool IncludesOwnSources { get; set; }
    }

    /// <summary>
    /// The result for one person: Positive (a document hit), Posible (a potential match: name hits
    /// only) or Negative (cleared), its stored evaluation, its hits and the search's figures.
    /// </summary>
    public class ApiEntityResult
    {
        public long EvaluationId { get; set; }

        public MatchResult ResultType { get; set; }

        public EvaluationEntity EntityProfile { get; set; }

        /// <summary>
        /// The same array as the person's hits; it is empty, never null, when nothing matched.
        /// </summary>
        public Hit[] PartialEntityRelated { get; set; }

        public ApiEntityComparison PartialEntityComparison { get; set; }
    }

    /// <summary>
    /// One call of Evaluate: the persons evaluated (one stored evaluation each; Id is the first's).
    /// The vessel, port and country members are the request's, kept as given.
    /// </summary>
    public class ApiEvaluation
    {
        /// <summary>
        /// Zero when the call had no persons.
        /// </summary>
        public long Id { get; set; }

        public int TenantId { get; set; }

        public long? UserId { get; set; }

        public string ScanRefNumber { get; set; }

        public string InternalRefNumber { get; set; }

        public string Name { get; set; }

        public int EvaluationSize { get; set; }

        public int ResultCount { get; set; }

        public int PotentialCount { get; set; }

        public int MatchCount { get; set; }

        public long? ProcessingTime { get; set; }

        public DateTime DatePerformed { get; set; }

        public string EntityType { get; set; }

        public string SubscriptionLevel { get; set; }

        public string LdiListStatus { get; set; }

        public string CountryOfOrigin { get; set; }

        public string VesselName { get; set; }

        public string PortOfShipment { get; set; }

        public string PortOfDischarge { get; set; }

        public DateTime? DepartureDate { get; set; }

        public DateTime? ArrivalDate { get; set; }

        /// <summary>
        /// Both lists start empty, so Evaluate adds to them without null checks.
        /// </summary>
        public List<ApiEntityResult> EntityResults { get; set; } = new List<ApiEntityResult>();

        public List<ApiEntityMatch> EntitiesMatches { get; set; } = new List<ApiEntityMatch>();
    }

    public class FusionProfile
    {
        public EvaluationEntity EntityCoreProfile { get; set; }

        public Hit[] PartialEntityRelated { get; set; }

        public ApiEntityComparison PartialEntityComparison { get; set; }
    }

    /// <summary>
    /// What Evaluate answers with.
    /// </summary>
    public class ApiEvaluationVm
    {
        public long EvaluationId { get; set; }

        public List<long> EvaluationIds { get; set; }

        public string Name { get; set; }

        public string ScanRefNumber { get; set; }

        public string InternalRefNumber { get; set; }

        public DateTime DatePerformed { get; set; }

        public long? ProcessingTime { get; set; }

        public int EvaluationSize { get; set; }

        public int ResultCount { get; set; }

        public int PotentialCount { get; set; }

        public int MatchCount { get; set; }

        public string EntityType { get; set; }

        public string SubscriptionLevel { get; set; }

        public string LdiListStatus { get; set; }

        public string CountryOfOrigin { get; set; }

        public string VesselName { get; set; }

        public string PortOfShipment { get; set; }

        public string PortOfDischarge { get; set; }

        public DateTime? DepartureDate { get; set; }

        public DateTime? ArrivalDate { get; set; }

        public List<ApiEntityResult> EntitiesResults { get; set; }

        public List<FusionProfile> Entities { get; set; }

        /// <summary>
        /// The number of hits over all persons.
        /// </summary>
        public int Count { get; set; }
    }
}
