/*
 * Runs an LDI evaluation for a named tenant through an API-key-protected POST and returns the
 * outcome wrapped in a response envelope. Evaluate checks the tenant, the tenant's cached search
 * settings and the resolved search configuration, and returns an ErrorResult envelope at the first
 * check that fails. It then loads and deserializes the configuration's host sources and runs the
 * evaluation against the host database inside a unit of work. Afterwards it logs a counter record,
 * updates subscription counts and reshapes the view model. Both success and error replies go
 * through Ok, so the real status travels inside the body rather than in the HTTP status code.
 */
using Abp.Domain.Uow;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.LdiModule.Configuration;
using Peltafen.Compliance.LdiModule.Settings;
using Peltafen.Compliance.MultiTenancy;
using ResultType = Peltafen.Compliance.LdiModule.MatchResult;

namespace Peltafen.Compliance.LdiModule.Api
{
    public partial class LdiApiApplicationService : LdiApplicationServiceBase, ILdiApiApplicationService
    {
        /// <summary>
        /// Callers need an API key whose features include the Ldi WsServices feature, cast to long.
        /// </summary>
        [Peltafen.Compliance.Authorization.ApiKeyAuthorized((long) Features.Ldi.WsServices)]
        [HttpPost("Evaluate")]
        public async Task<ObjectResult> Evaluate(EvaluationRequest request)
        {
            // Started before any lookup, so the logged execution time covers the whole request,
            // including tenant and configuration resolution.
            var stopwatch = Stopwatch.StartNew();

            if (CurrentSession.ShowProcessingTime)
            {
                // Attached to the request only when the session asks for processing time; the same
                // stopwatch instance is later handed to the counter.
                request.StopWatch = stopwatch;
            }

            var tenant = await _tenantManager.FindByTenancyNameAsync(request.LdiTenant);
            
            // Checks run in this order: missing tenant, inactive tenant, disabled search settings,
            // a configuration that cannot evaluate, then no sources. The first one that fails
            // decides the error returned.
            if (tenant is null) return ErrorResult(Errors.Error.API_TENANT_NOT_FOUND);
            if (!tenant.IsActive) return ErrorResult(Errors.Error.API_TENANT_NOT_ACTIVE);

            var elasticSettings = await _elasticSeachSettings.CachedSettingsAsync(tenant.Id);
            
            if (!elasticSettings.Enabled) return ErrorResult(Errors.Error.API_LDI_SERVICE_NOTENABLED);
            

            // Resolved with no user and in Ldi mode, from the request's entity types,
            // configuration name and subscription levels.
            var searchConfigurationDto = await _searchConfigurationService.ResolveConfiguration(
                          user: null,
                          entityTypes: request.EntityType,
                          theSearchConfiguration: request.ConfigurationName,
                          subscriptionLevels: request.SubscriptionLevel,
                          searchMode: SearchMode.Ldi).ConfigureAwait(false);
            
            if (!searchConfigurationDto.CanEvaluate)
            {
                return ErrorResult(Errors.Error.GRAPE_NOT_VALID_CONFIGURATION);
            }
            
            // Elastic is enabled look at config else if no config listed use default configs
            var sources = !string.IsNullOrEmpty(request.ConfigurationName) ? (await _service.GetSearchConfigurationByName(request.ConfigurationName))?.FirstOrDefault()?.Sources : (await _service.GetDefaultSearchConfigurationSource())?.Sources ;
            
            // Both a named configuration that cannot be found and one whose source list is empty
            // end here.
            if (sources == null || !sources.Any()) return ErrorResult(Errors.Error.API_LDI_SERVICE_CONFIG_NOT_FOUND);
            
            var jsonOptions = new JsonSerializerOptions { AllowTrailingCommas = true, IgnoreNullValues = true, WriteIndented = true };
            // Each source's PayloadVm JSON is deserialized into its own Payload in place, and
            // trailing commas are tolerated. A payload that deserializes to null is dropped by the
            // next line, while malformed JSON throws out of the request.
            sources.ForEach(e => e.Payload = JsonSerializer.Deserialize<HostSourceDto>(e.PayloadVm, jsonOptions));
            var hostSources = sources.Where(a => a.Payload != null).Select(a => a.Payload).ToArray();

            // The unit of work spans the evaluation and is completed only after the view model is
            // built. An exception before CompleteAsync leaves it uncompleted when it is disposed.
            using var uow          = UnitOfWorkManager.Begin();
            var       dbc          = HostDatabaseContext;
            var       detaSource   = new SqlServerApi(dbc);

            // EF Core takes this timeout in seconds. With no tracking, entities read through this
            // context are not picked up by change detection.
            dbc.Database.SetCommandTimeout(3400);
            dbc.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;

            // Settings are not applied and the LDI API flag is on. The request itself is also
            // passed, carrying the stopwatch when one was attached.
            var evaluation = await _service.Evaluate(
                           user: null,
                           entities: request.Entities,
                           searchConfigurationDto: searchConfigurationDto,
                           applysSetting: false,
                           applyScoringEngine: request.ApplyScoringEngine,
                           applyNormalizerEngine: request.ApplyNormalizerEngine,
                           enableLdiApi: true,
                           ldiListStatus: request.LdiListStatus,
                           evaluationName: request.EvaluationName,
                           source: detaSource,
                           elasticSettings: elasticSettings,
                           hostSources: hostSources,
                           request: request).ConfigureAwait(false);

            // Logging
            var exeTime = (long)stopwatch.Elapsed.TotalMilliseconds;
            // points joins each entity match's score percentage, truncated to int, so scores of
            // 87.6 and 40.2 give "87,40".
            var asyncCounter = new EvalCounterPoint(
                stopWatch: stopwatch,
                operationName: nameof(EvalCounterPoint),
                    points: string.Join(',', evaluation.EntitiesMatches.Select(e => (int)e.CalculateMatchScore().Percentage)),
                    evaluationId: evaluation.Id,
                    tenantID: evaluation.TenantId,
                    scanRefNumber: evaluation.ScanRefNumber,
                    userID: evaluation.UserId,
                    internalRefNumber: evaluation.InternalRefNumber,
                    evalName: evaluation.Name,
                    evalSize: evaluation.EvaluationSize,
                    resultCount: evaluation.ResultCount,
                    potentialCount: evaluation.PotentialCount,
                    processingTime: evaluation.ProcessingTime,
                    datePerformed: evaluation.DatePerformed,
                    countryOfOriginName: evaluation.CountryOfOrigin,
                    vesselName: evaluation.VesselName,
                    portOfShipment: evaluation.PortOfShipment,
                    portOfDischarge: evaluation.PortOfDischarge,
                    departureDate: evaluation.DepartureDate,
                    arrivalDate: evaluation.ArrivalDate,
                    evalTotal: evaluation.EvaluationSize,
                    evalCleared: evaluation.ResultCount,
                    evalPotentialMatch: evaluation.PotentialCount,
                    evalMatch: evaluation.MatchCount,
                    executionTime: exeTime);

            // Logging the events
            Logger.LogCounter(args: asyncCounter);

            // Potential matches are counted from EntityResults, entityCount is fixed at 1 per
            // call, and a null tenant Cap becomes the default value.
            var potentialCount = evaluation.EntityResults.Count(r => r.ResultType == ResultType.PotentialMatch);
            _statsService.UpdateSubscriptionServiceCount(cap: tenant.Cap ?? default, entityCount: 1, potentialCount: potentialCount);
            var result = _service.TransformToVM(evaluation: evaluation);

            // Each entity result is flattened into a FusionProfile holding its profile and its
            // partial related and comparison data.
            result.Entities = result.EntitiesResults.Select(er => new FusionProfile()
            {
                EntityCoreProfile = er.EntityProfile,
                PartialEntityRelated = er.PartialEntityRelated,
                PartialEntityComparison = er.PartialEntityComparison
            }).ToList();

            // Count reflects the number of entity matches, not the number of entity results.
            result.Count = evaluation.EntitiesMatches.Count;

            await uow.CompleteAsync();

            // The success envelope echoes the caller's AccessKey with Status 200.
            return Ok(new
            {
                AccessKey = request.AccessKey,
                Status = 200,
                Success = true,
                result
            });
            
        }

        #region Private Methods

        /// <summary>
        /// In the error envelope, AccessKey carries the error's code instead of the caller's key
        /// and Status carries the error's HttpCode, yet the reply still goes through Ok. SubCode
        /// and Message sit under Error as Code and Message.
        /// </summary>
        private ObjectResult ErrorResult(Errors.Error error)
        {
            return Ok(new
            {
                AccessKey = error.Code.ToString(),
                Status = error.HttpCode,
                Success = false,
                Error = new
                {
                    Code = error.SubCode,
                    Message = error.Message
                }
            });
        }

		#endregion
    }
}
