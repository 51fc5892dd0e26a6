/*
 * Runs an online search of the tenant's sources in Elasticsearch for a name, document or tax id,
 * and returns the hits ranked by score. Input is checked and defaulted first, then settings,
 * enabled sources and normalized terms are built into a SourcesSearchTerms model and passed to
 * ElasticSearchService with a result converter. A ServiceUsage record collects timings through
 * stopwatches and the service's duration events, plus a status code set by the catch blocks. The
 * finally block always registers that record, whether the search succeeds or fails.
 */
namespace Peltafen.Compliance.LdiModule.Search
{
    using Abp.Application.Services;
    using Abp.Authorization;
    using Abp.Domain.Repositories;
    using Abp.Linq.Extensions;
    using Abp.MultiTenancy;
    using Abp.Timing;
    using Abp.UI;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.EntityFrameworkCore;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.ExceptionServices;
    using System.Threading.Tasks;
    using Peltafen.Compliance.Diagnostics;
    using Peltafen.Compliance.EntityFrameworkCore;
    using Peltafen.Compliance.Errors;
    using Peltafen.Compliance.LdiModule.SearchEngines;
    using Peltafen.Compliance.LdiModule.Settings;

    public partial class LdiEvaluationApplicationService : LdiApplicationServiceBase, ILdiEvaluationApplicationService
    {
        #region Search

        /// <summary>
        /// Validation failures thrown before the try block happen before any ServiceUsage exists,
        /// so they are never registered as usage.
        /// </summary>
        public async Task<SearchSourcesOutput> SearchSources(SearchSourcesInput input)
        {
            // At least one of name, document or tax id must be non-blank; all three blank is
            // rejected at once.
            if (string.IsNullOrWhiteSpace(input.SearchedName) && string.IsNullOrWhiteSpace(input.SearchedDocument) && string.IsNullOrWhiteSpace(input.SearchedIdTributaria))
            {
                throw new UserFriendlyException(L("Ldi.Search.EmptySearchRequest"));
            }

            // Out-of-range similarity factors are replaced rather than rejected, so 0, a negative
            // value or 150 all become 95.
            if (input.FactorSimilitud <= 0 || input.FactorSimilitud > 100)
            {
                input.FactorSimilitud = 95;
            }

            // The inverse factor uses the same range check but defaults to 75, so 101 becomes 75.
            if (input.FactorSimilitudInverso <= 0 || input.FactorSimilitudInverso > 100)
            {
                input.FactorSimilitudInverso = 75;
            }

            bool emptyName = !input.SearchedName.IsPresent();
            // Either the document or the tax id is enough for the document side to count as
            // present.
            bool emptyDocument = !input.SearchedDocument.IsPresent() && !input.SearchedIdTributaria.IsPresent();

            // With RequireNameAndDocument set, a request carrying only a name, or only a document
            // or tax id, fails here.
            if (input.RequireNameAndDocument && (emptyName || emptyDocument))
            {
                throw new UserFriendlyException(L("Ldi.Search.EmptySearchTerms.Required"));
            }

            // This stopwatch spans everything up to the finally block and becomes OverallDuration.
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            int tenantId = GetCurrentTenantIdOrCrash();
            var tenant = await _tenantManager.GetByIdAsync(tenantId);
            string elasticIndex = $"ldi_{tenant.TenancyName?.ToLower()}";

            // StatusCode starts at 200 and is changed only by the catch blocks, so a completed
            // search is recorded as 200.
            ServiceUsage usage = new ServiceUsage
            {
                Kind = LdiServiceKind.OnLine_Search_Sources,
                Caller = $"{GetType().Name}.SearchSources",
                UserId = AbpSession.UserId,
                TenantId = tenantId,
                StatusCode = 200,
                UserAgent = $"LdiModule LdiEvaluationApplicationService (OnLine Search) SearchSources"
            };

            //Debug breakdown
            StopwatchEventHandler OnLdiSearchPreparationDuration = (_, e) => usage.PreparationDuration = e.ElapsedMilliseconds;
            // These handlers copy the service's reported timings into usage; they take effect only
            // while subscribed below.
            StopwatchEventHandler OnElasticSearchGatewayDuration = (_, e) => usage.GatewayDuration = e.ElapsedMilliseconds;
            StopwatchEventHandler OnElasticSearchProcessDuration = (_, e) => usage.ProcessDuration = e.ElapsedMilliseconds;

            try
            {
                var stopwatchElasticSettings = new Stopwatch();
                stopwatchElasticSettings.Start();
                // Settings lookup, validation and source mapping are timed together as the
                // preparation phase.
                var settings = await GetElasticSearchSettingsAsync();
                EnsureElasticSearchSearchSettings(settings);
                // Only enabled sources are sent as search sources.
                List<HostSourceDto> sourcesInfos = GetAvailableSources(tenantId).Select(s => ObjectMapper.Map<HostSourceDto>(s)).ToList();
                stopwatchElasticSettings.Stop();
                // The PreparationDuration event raised later during Search may overwrite this
                // value.
                usage.PreparationDuration = stopwatchElasticSettings.ElapsedMilliseconds;

                SourcesSearchTerms termsModel;

                termsModel = new SourcesSearchTerms
                {
                    Name = input.SearchedName.IsPresent() ? input.SearchedName.NormalizeNameForSearch() : null,
                    Document = input.SearchedDocument.IsPresent() ? input.SearchedDocument.NormalizeIdentificationForSearch() : null,

                    IdTributaria = input.SearchedIdTributaria.IsPresent() ? input.SearchedIdTributaria.NormalizeIdentificationForSearch() : null,

                    FactorSimilitud = input.FactorSimilitud,
                    FactorSimilitudInverso = input.FactorSimilitudInverso,

                    RequireNameAndDocument = input.RequireNameAndDocument,

                    Sources = sourcesInfos.Where(si => si.IsEnabled).ToArray()
                };

                var elasticSearchService = new ElasticSearchService(
                        Logger,
                        LocalizationManager,
                        new Peltafen.Compliance.SettingsModels.ExternalServiceEndpoint
                        {
                            BaseUri = settings.BaseUri,
                            UserName = settings.UserName,
                            Password = settings.Password,
                        }, settings.IndexName, elasticIndex);
                // Subscribing before Search is required, or the service's timing events would not
                // reach usage.
                elasticSearchService.PreparationDuration += OnLdiSearchPreparationDuration;
                elasticSearchService.GatewayDuration += OnElasticSearchGatewayDuration;
                elasticSearchService.ProcessDuration += OnElasticSearchProcessDuration;

                // The converter receives the same terms model, so it can interpret hits against
                // the normalized terms and factors.
                SearchSourcesOutput output = elasticSearchService.Search<SearchSourcesOutput, SourcesSearchResultConverter<SearchSourcesOutput>>(termsModel, new SourcesSearchResultConverter<SearchSourcesOutput>(termsModel));

                // Handlers are removed in reverse order once Search returns; if Search throws,
                // these lines are skipped.
                elasticSearchService.ProcessDuration -= OnElasticSearchProcessDuration;
                elasticSearchService.GatewayDuration -= OnElasticSearchGatewayDuration;
                elasticSearchService.PreparationDuration -= OnLdiSearchPreparationDuration;

                //Sort hits,  as ElasticSearchService.Search have paging implementation 
                stopwatchElasticSettings.Reset();
                // The same stopwatch is reused to time the result sorting, which is added to
                // ProcessDuration below.
                stopwatchElasticSettings.Start();
                output.Terms = termsModel;
                // A null Hits makes the comparison false, so null or empty results skip sorting.
                if (output.Hits?.Length > 0)
                {
                    // Higher scores come first, and equal scores are ordered newest FechaNovedad
                    // first, so two hits scoring 90 are ordered by their dates.
                    output.Hits = output.Hits
                        .OrderByDescending(x => x.Score)
                        .ThenByDescending(x => x.FechaNovedad).ToArray();
                }

                stopwatchElasticSettings.Stop();
                //Debug breakdown
                usage.ProcessDuration += stopwatchElasticSettings.ElapsedMilliseconds;
                return output;
            }
            catch (ArgumentException e)
            {
                // Argument errors are counted as 400 and their message is passed to the user
                // unchanged.
                usage.StatusCode = 400;
                Logger.Error($"SearchListas failed with ArgumentException.", e);
                throw new UserFriendlyException(e.Message);
            }
            catch (StatusCodeException e)
            {
                // The status code reported by the remote call is recorded as is.
                usage.StatusCode = e.StatusCode;
                Logger.Error($"SearchListas failed with StatusCodeException.");
                Logger.Error(e.ToString());
                // A detail with code "UserReadableMessage" supplies the user-facing text;
                // otherwise a generic message is used.
                var apiError = e.Error?.Details?.FirstOrDefault(x => "UserReadableMessage".Equals(x.Code)); // https://stackoverflow.com/questions/53700378/how-to-handle-invalid-request-in-asp-net-core-2-1-webapi
                if (apiError != null)
                {
                    throw new UserFriendlyException(apiError.Message);
                }

                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            catch (UserFriendlyException e)
            {
                // This handles UserFriendlyException raised inside the try; exceptions thrown by
                // the catch blocks above do not reach it.
                usage.StatusCode = 500;
                Logger.Error($"SearchListas failed with UserFriendlyException.", e);
                // A bare throw keeps the original stack trace.
                throw;
            }
            catch (Exception e)
            {
                usage.StatusCode = 500;
                Logger.Error($"SearchListas failed!", e);
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            finally
            {
                // Runs on success and on every failure path, so usage is registered with whatever
                // StatusCode the catch blocks set.
                stopwatch.Stop();
                usage.OverallDuration = stopwatch.ElapsedMilliseconds;
                await RegisterServiceUsageAsync(usage);
            }
        }

        #endregion
    }
}
