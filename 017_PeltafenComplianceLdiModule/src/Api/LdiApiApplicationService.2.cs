using Abp.Application.Services;
using Abp.Authorization;
using Abp.Collections.Extensions;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.Extensions;
using Abp.MultiTenancy;
using Abp.Runtime.Validation;
using Abp.Timing;
using Abp.UI;
using Abp.Web.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Transactions;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.Json;
using Peltafen.Compliance.LdiModule.Configuration;
using Peltafen.Compliance.LdiModule.Settings;
using Peltafen.Compliance.MultiTenancy;

namespace Peltafen.Compliance.LdiModule.Api
{
    /// <summary>
    /// ldi module api applicationservice
    /// </summary>
    [Produces("application/json")]
    [Route("api/ldi")]
    [DontWrapResult]
    [ApiExplorerSettings(IgnoreApi = true)]
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public partial class LdiApiApplicationService : LdiApplicationServiceBase, ILdiApiApplicationService
    {
        #region Api v1

        /// <summary>
        /// retrieve all available hosts kinds
        /// </summary>
        /// <returns>all available host kinds</returns>
        [HttpGet("v1/Sources")]
        [AbpAuthorize("Ldi.Tenant.Api.SourcesSearch")]
        public async Task<ObjectResult> GetSourcesAsync()
        {
            // This action keeps ABP's default unit of work, so it uses that unit's context and
            // does not dispose it.
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();

            try
            {
                var overall = new Stopwatch();
                overall.Start();

                var tenantId = GetCurrentTenantIdOrCrash();

                var usage = new ServiceUsage
                {
                    Kind = LdiServiceKind.HostSources,
                    Caller = $"{GetType().Name}.{nameof(GetSourcesAsync)}",
                    UserId = AbpSession.UserId,
                    TenantId = tenantId,
                    StatusCode = StatusCodes.Status200OK
                };

                try
                {
                    var sw = new Stopwatch();
                    sw.Start();

                    // The host source kind with code "OWN" is left out of the response.
                    var srcKinds = await this.HostSourceKindRepository.GetAll().Where(x => x.Code != "OWN").ToListAsync();
                    var hosts = GetAvailableSources(cntx, tenantId);

                    var response = new GetSourcesResponse
                    {
                        SourceKinds = ObjectMapper.Map<HostSourceKindDto[]>(srcKinds),
                        Sources = ObjectMapper.Map<HostSourceDto[]>(hosts),
                    };

                    // ProcessDuration covers only the query and the mapping. OverallDuration, set
                    // in the finally, spans the whole call including usage setup.
                    sw.Stop();
                    usage.ProcessDuration = sw.ElapsedMilliseconds;

                    return new OkObjectResult(response);
                }
                catch (UserFriendlyException)
                {
                    usage.StatusCode = StatusCodes.Status400BadRequest;
                    throw;
                }
                catch (Exception)
                {
                    usage.StatusCode = StatusCodes.Status500InternalServerError;
                    throw;
                }
                finally
                {
                    overall.Stop();
                    usage.OverallDuration = overall.ElapsedMilliseconds;

                    // This registers usage on both success and failure. The outer handlers turn
                    // any exception, including one thrown here, into an error response.
                    await RegisterServiceUsageAsync(usage);
                }
            }
            catch (UserFriendlyException ex)
            {
                Logger.Warn($"{nameof(GetSourcesAsync)} failed with UserFriendlyException.", ex);
                return BadRequest("api/ldi/v1/Sources", ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Error($"{nameof(GetSourcesAsync)} failed!", ex);
                return InternalServerError(ex, "api/ldi/v1/Sources");
            }
        }

        /// <summary>
        /// go to Zabbix and search in que hots configured hosts if there are hosts that exceeds the theshold for each metric configured
        /// </summary>
        /// <param name="request">metadata of the operation</param>
        /// <returns>list of infractions</returns>
        [LdiHitV1]
        [HttpPost("v1/SourcesSearch")]
        [AbpAuthorize("Ldi.Tenant.Api.SourcesSearch")]
        [UnitOfWork(IsDisabled = true)]
        public async Task<ObjectResult> SourcesSearchV1Async([FromBody] SourcesSearchRequest request)
        {
            // This action turns off ABP's automatic unit of work, so the context, the inner unit
            // of work and the outer scope are opened by hand below. They start as null so the
            // outer finally can skip anything that was never created.
            var cntx = (ComplianceDbContext?)null;
            var unitOfWork = (IUnitOfWorkCompleteHandle?)null;
            var ancestors = (IDisposable?)null;

            try
            {
                var overall = new Stopwatch();
                overall.Start();

                var tenantId = GetCurrentTenantIdOrCrash();

                var usage = new ServiceUsage
                {
                    Kind = LdiServiceKind.SourcesSearch,
                    Caller = $"{this.GetType().Name}.{nameof(SourcesSearchV1Async)}",
                    UserId = this.AbpSession.UserId,
                    TenantId = tenantId,
                    StatusCode = StatusCodes.Status200OK
                };
                try
                {
                    var sw = new Stopwatch();

                    sw.Start();
                    var tenant = await this.TenantManager.FindByIdAsync(tenantId);

                    tenant.AssertIsNotNull(errorId: Error.OLMPO9034);

                    sw.Stop();
                    // Each duration bucket accumulates with += across several stopwatch laps. A
                    // single field can therefore add up work done at different points in the call.
                    usage.PreparationDuration += sw.ElapsedMilliseconds;

                    sw.Restart();
                    cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>(tenantId: tenantId);
                    sw.Stop();
                    usage.ProcessDuration += sw.ElapsedMilliseconds;

                    sw.Restart();
                    // The same request.ConfigId selects both the Elasticsearch configuration and
                    // the search configuration. SingleAsync throws when there is no match or more
                    // than one match, and the handlers below turn that into a 500 response.
                    var esConfig = await ElasticsearchRepository
                        .GetAll()
                        .SingleAsync(x => x.EsConfigurationId == request.ConfigId);
                    var esSettings = new ElasticSeachSettings(esConfig.Url, esConfig.Username, esConfig.Password);

                    var config = await SearchConfigurationRepository
                        .GetAll()
                        .SingleAsync(x => x.Id == request.ConfigId);

                    var mailConfigurationsIds = GetMailConfigurationIds(request.Configuraciones, request.ConfiguracionesIds);

                    var configurationNames = mailConfigurationsIds.Any() ?
                        (await SearchConfigurationRepository.GetAll().Where(x => mailConfigurationsIds.Contains(x.Id)).ToListAsync()).Select(x => $"'{x.Name}'").Implode(", ") :
                        string.Empty;

                    var mailReceiversKindsIds = request.DestinatarioAlertas.Tipos;

                    // A null or empty kind list means every known mail address kind.
                    if (mailReceiversKindsIds.IsNullOrEmpty())
                    {
                        mailReceiversKindsIds = MailAddressKind.Options.Select(x => x.Id).ToArray();
                    }

                    // Addresses are loaded first and then ordered by KindId in memory. The
                    // ordering is not part of the query.
                    var mailReceivers = (await MailAddressRepository.GetAll().Where(x => mailReceiversKindsIds.Contains(x.KindId)).ToListAsync()).OrderBy(x => x.KindId);

                    var steps = new List<JsonReportStep>();
                    var availableSources = GetAvailableSources(cntx, tenant.Id)
                         .Select(x => this.ObjectMapper.Map<HostSourceDto>(x))
                         .ToArray();

                    sw.Restart();
                    // RequiresNew opens a unit of work that does not join any ambient transaction.
                    // The rest of the evaluation runs inside it, and the outer finally disposes it
                    // last.
                    ancestors = UnitOfWorkManager.Begin(TransactionScopeOption.RequiresNew);
                    sw.Stop();
                    usage.GatewayDuration += sw.ElapsedMilliseconds;

                    sw.Restart();
                    // This handle is completed and disposed in the outer finally. That happens on
                    // the early return and on error paths as well as on success.
                    unitOfWork = NewUowFor(tenant);
                    sw.Stop();
                    usage.ProcessDuration += sw.ElapsedMilliseconds;

                    sw.Restart();
                    var metricEnums = await MetricEnumerationRepository.GetAll().ToListAsync();

                    var composed = GetComposedMetricsDictionaryFromRequest(request, metricEnums);
                    var earlier = default(DateTime);
                    var later = default(DateTime);

                    var getter = GetLastAlertDate(request, usage, availableSources);
                    // Only the first item of the async sequence is read. Nothing else from the
                    // getter is consumed.
                    await getter.MoveNextAsync();

                    var previousEvaluation = getter.Current;

                    // With no previous evaluation, earlier and later stay default(DateTime). Both
                    // the host search and the alert receive those defaults, and so does the
                    // outdated response below.
                    if (previousEvaluation.HasValue)
                    {
                        earlier = previousEvaluation.Value;
                        later = Clock.Now.ToUniversalTime();
                    }

                    sw.Stop();
                    usage.GatewayDuration += sw.ElapsedMilliseconds;

                    await DisseminateHostSourceRequestParametersAndGetResultingHosts(
                        request: request,
                        mapper: this.ObjectMapper,
                        usage: usage,
                        tenant: tenant,
                        earlier: earlier,
                        later: later,
                        master: availableSources.Where(x => request.Fuentes.Any(y => y == x.Name)).ToArray(),
                        d: out Dictionary<string, MetricHostPair> hosts,
                        esConfigurationId: esConfig.EsConfigurationId,
                        step: steps);

                    sw.Restart();
                    EvaluationResponse resultingEvaluation = null!;
                    var missedHosts = new List<HostSourceDto>();

                    await DisseminateEvaluationRequestParametersAndGetResultingEvaluation(
                        request: request,
                        mapper: this.ObjectMapper,
                        usage: usage,
                        tenant: tenant,
                        hosts: hosts,
                        previousEvaluation: previousEvaluation,
                        missedHosts: missedHosts,
                        esSettings: esSettings,
                        esConfig: esConfig,
                        e: out resultingEvaluation!);

                    var missedSources = missedHosts.Select(x => x.Name).ToArray();

                    var allSources = request.Fuentes;
                    var computedSources = allSources.Where(x => !missedSources.Any(y => y == x)).ToArray();

                    // This runs only when sources were requested and every one of them was missed.
                    // It returns before any evaluation is computed, stored or alerted. Example:
                    // Fuentes ["a"] with "a" missed gives OutagesOnSingleAsset, and ["a","b"] with
                    // both missed gives OutagesOnAllAssets. An empty Fuentes never takes this
                    // branch. The inner finally still records usage, with status 200.
                    if (request.Fuentes.Any() && computedSources.None())
                    {
                        await ReportLastEvaluationTimeZabbixUpdated(earlier, tenant, steps);

                        return new ObjectResult(new ZabbixUpdatedResponse
                        {
                            LastZabbixUpdate = earlier,
                            ReasonOfBeingOutdated = request.Fuentes.Count() > 1 ? ReasonOfZabbixUpdateBeingOutdated.OutagesOnAllAssets : ReasonOfZabbixUpdateBeingOutdated.OutagesOnSingleAsset
                        });
                    }

                    sw.Stop();
                    usage.ProcessDuration += sw.ElapsedMilliseconds;

                    sw.Restart();
                    // Without Fecha, the forecast date is today's UTC date at midnight.
                    var nowtime = request.Fecha ?? Clock.Now.ToUniversalTime().Date;

                    var evaluationRequestConfigurationInfo = request?.Configuraciones?.Select(x => new EvaluationRequestConfigurationInfo
                    {
                        Id = x.Id,
                        Name = x.Name,
                        Kind = x.Kind,
                        MetricIds = x.MetricIds,
                        Threshold = x.Threshold,
                        Enabled = x.Enabled,
                    }).ToArray();

                    // This is true only when Ejecucion is explicitly false, Receptiva is
                    // explicitly true and at least one configuration is Conditional. A null in
                    // either flag keeps it false.
                    var evaluaicionConditionalFalsaEnEjecucion =
                        request?.Ejecucion is false &&
                        request.Configuraciones is not null &&
                        request.Configuraciones.Any(x => x.Kind == (int)ConfigurationKind.Conditional) &&
                        request.Receptiva is true;

                    // The evaluation counts as full only when all four conditions hold: no
                    // ConfiguracionesIds, ConfigId 2, and MetricEnumIds containing both listed
                    // entries. Any other request is partial.
                    var isPartialEvaluation = !(request.ConfiguracionesIds.IsNullOrEmpty() &&
                                                request.ConfigId == 2 &&
                                                request.MetricEnumIds.Contains("2506") &&
                                                request.MetricEnumIds.Contains("Condicional"));

                    // In the conditional case, every metric from MetricEnumComplete that is not
                    // already in composed is added, with all four thresholds set to
                    // double.MaxValue. Metrics already present keep their requested thresholds.
                    var ev = await ComputeNewEvaluation(
                      config: config,
                      forecast: nowtime,
                      overlaps: request.Sobreescribir,
                      receptive: request.Receptiva,
                      composed: evaluaicionConditionalFalsaEnEjecucion ? composed.Union(request.MetricEnumComplete.Where(x => composed.All(y => y.Metric != x.Name)).Select(x => new
                      {
                          Metric = x.Name,
                          Thresholds = new double[] { double.MaxValue, double.MaxValue, double.MaxValue, double.MaxValue }
                      })).ToArray() : composed,
                      evaluation: resultingEvaluation,
                      configurations: evaluationRequestConfigurationInfo ?? null,
                      configurationsIds: request.ConfiguracionesIds ?? null,
                      esSettings: esSettings,
                      esConfig: esConfig,
                      destRep: request.DestinatarioReportesAlertas,
                      partial: isPartialEvaluation,
                      usage: usage);

                    // The bitmask is taken from composed as computed before the conditional
                    // additions above.
                    ev.SourceIndex = (int)composed.SourcesBitmask();
                    ev.ExecutionLabel = GetExecutionLabel(request?.Ejecucion);

                    sw.Stop();
                    usage.ProcessDuration += sw.ElapsedMilliseconds;

                    // Changes are saved only when an evaluation came back and NoPersistir is not
                    // true. A null NoPersistir counts as persist.
                    if (ev is not null && !(request?.NoPersistir ?? false))
                    {
                        sw.Restart();
                        await StoreChangesAsync();
                        sw.Stop();
                        usage.ProcessDuration += sw.ElapsedMilliseconds;
                    }

                    sw.Restart();
                    var res = (EvaluationResponse?)null;
                    // Only recipients with Tipo 2 supply roles. If RolDestinatarios is null,
                    // "master_admin" is used instead. If the list is present but has no Tipo 2
                    // entries, the roles are empty and no default applies.
                    var roles = request.RolDestinatarios?.Where(x => x.Tipo == 2)?.Select(x => x.ExternalId) ?? new[] { "master_admin" };

                    await MapToResponseForCallerUserFullMetricResults(
                        evaluation: ev,
                        roles: roles,
                        usage: usage,
                        ret: r => res = r);

                    // The alert is created only when Receptiva is explicitly false. Null or true
                    // skips it, and the mapped response is still returned.
                    if (request.Receptiva is false)
                    {
                        Logger.Debug($"Creating alert '{res.Id}' ...");

                        // Recipients of kind Gerency go out as groups and those of kind Technical
                        // as emails. Recipients of any other kind were loaded but are not passed
                        // on.
                        await CreateAlert(
                            earlier: earlier,
                            later: later,
                            metricReportInformation: new MetricReportInformation
                            {
                                Evaluation = ev,
                                Configuration = config,
                                Metrics = metricEnums,
                                Tenant = tenant,
                            },
                            mailConfigurations: await SearchConfigurationRepository.GetAll()
                                .Where(x => mailConfigurationsIds.Contains(x.Id))
                                .ToArrayAsync(),
                            mailReceivers: new MailReceiversInformation
                            {
                                Groups = mailReceivers.Where(x => x.KindId == MailAddressKind.Gerency.Id),
                                Emails = mailReceivers.Where(x => x.KindId == MailAddressKind.Technical.Id),
                            },
                            installationDirectory: Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location),
                            eventsSelected: request.EventosSeleccionados,
                            usage: usage,
                            steps: steps,
                            baseUrl: request.BaseUrl);
                    }

                    sw.Stop();
                    usage.ProcessDuration += sw.ElapsedMilliseconds;

                    return new OkObjectResult(res);
                }
                catch (UserFriendlyException)
                {
                    usage.StatusCode = StatusCodes.Status400BadRequest;
                    throw;
                }
                catch (Exception)
                {
                    usage.StatusCode = StatusCodes.Status500InternalServerError;
                    throw;
                }
                finally
                {
                    overall.Stop();
                    usage.OverallDuration = overall.ElapsedMilliseconds;

                    // This runs on success, on the early return and on failure. If the
                    // registration itself throws, the outer handlers catch it.
                    await RegisterServiceUsageAsync(usage);
                }
            }
            catch (UserFriendlyException ex)
            {
                // A UserFriendlyException becomes a 400 response carrying its message. Any other
                // exception becomes a 500 response through InternalServerError.
                Logger.Warn($"{nameof(SourcesSearchV1Async)} failed with UserFriendlyException.", ex);
                return BadRequest($"api/ldi/v1/{nameof(SourcesSearchV1Async)}", ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Error($"{nameof(SourcesSearchV1Async)} failed!", ex);
                return InternalServerError(ex, $"api/ldi/v1/{nameof(SourcesSearchV1Async)}");
            }
            finally
            {
                #region Cierre de DbContext y UnitOfWork
                // The release order matters: first the context taken from the current unit of
                // work, then the inner unit of work is completed and disposed, and the outer
                // RequiresNew scope goes last.
                cntx?.Dispose();

                if (unitOfWork is not null)
                {
                    await unitOfWork.CompleteAsync();
                    unitOfWork.Dispose();
                }
                ancestors?.Dispose();
                #endregion
            }
        }

        #endregion

        #region Api v2

        /// <summary>
        /// go to Zabbix and search in que hots configured hosts if there are hosts that exceeds the theshold for each metric configured
        /// </summary>
        /// <param name="request">metadata of the operation</param>
        /// <returns>list of infractions</returns>
        [HttpPost("v2/SourcesSearch")]
        [AbpAuthorize("Ldi.Tenant.Api.SourcesSearch")]
        [UnitOfWork(IsDisabled = false)]
        public async Task<ObjectResult> SourcesSearchV2Async([FromBody] SourcesSearchRequest request)
        {
            // Here ABP's unit of work stays enabled. Only the context and the RequiresNew scope
            // are released explicitly, and that happens in the inner finally.
            ComplianceDbContext? cntx = null;
            IDisposable? ancestors = null;
            try
            {
                var overall = new Stopwatch();
                overall.Start();

                var tenantId = GetCurrentTenantIdOrCrash();

                var usage = new ServiceUsage
                {
                    Kind = LdiServiceKind.SourcesSearch,
                    Caller = $"{this.GetType().Name}.{nameof(SourcesSearchV2Async)}",
                    UserId = this.AbpSession.UserId,
                    TenantId = tenantId,
                    StatusCode = StatusCodes.Status200OK
                };
                try
                {
                    var sw = new Stopwatch();

                    sw.Start();
                    var tenant = await this.TenantManager.FindByIdAsync(tenantId);
                    tenant.AssertIsNotNull(errorId: Error.OLMPO9034);
                    sw.Stop();
                    usage.PreparationDuration += sw.ElapsedMilliseconds;
                    sw.Restart();
                    cntx = UnitOfWorkManager.Current.
                        GetDbContext<ComplianceDbContext>(tenantId: tenantId);
                    sw.Stop();
                    usage.ProcessDuration += sw.ElapsedMilliseconds;

                    sw.Restart();

                    var esConfig = await ElasticsearchRepository
                      .GetAll()
                      .SingleAsync(x => x.EsConfigurationId == request.ConfigId);
                    var esSettings = new ElasticSeachSettings(esConfig.Url, esConfig.Username, esConfig.Password);

                    var config = await SearchConfigurationRepository
                        .GetAll()
                        .SingleAsync(x => x.Id == request.ConfigId);

                    var mailConfigurationsIds = GetMailConfigurationIds(request.Configuraciones, request.ConfiguracionesIds);

                    var configurationNames = mailConfigurationsIds.Any() ?
                        (await SearchConfigurationRepository.GetAll().Where(x => mailConfigurationsIds.Contains(x.Id)).ToListAsync()).Select(x => $"'{x.Name}'").Implode(", ") :
                        string.Empty;

                    var mailReceiversKindsIds = request.DestinatarioAlertas.Tipos;

                    if (mailReceiversKindsIds.IsNullOrEmpty())
                    {
                        mailReceiversKindsIds = MailAddressKind.Options.Select(x => x.Id).ToArray();
                    }

                    var mailReceivers = (await MailAddressRepository.GetAll().Where(x => mailReceiversKindsIds.Contains(x.KindId)).ToListAsync()).OrderBy(x => x.KindId);

                    var steps = new List<JsonReportStep>();
                    var availableSources = GetAvailableSources(cntx, tenant.Id)
                         .Select(x => this.ObjectMapper.Map<HostSourceDto>(x))
                         .ToArray();

                    sw.Restart();
                    // This opens a unit of work that does not join the ambient one. It is disposed
                    // in the inner finally once usage has been registered.
                    ancestors = UnitOfWorkManager.Begin(TransactionScopeOption.RequiresNew);
                    sw.Stop();
                    usage.GatewayDuration += sw.ElapsedMilliseconds;

                    sw.Restart();
                    var unitOfWork = NewUowFor(tenant);
                    sw.Stop();
                    usage.ProcessDuration += sw.ElapsedMilliseconds;

                    sw.Restart();
                    var metricEnums = await MetricEnumerationRepository.GetAll().ToListAsync();

                    var composed = GetComposedMetricsDictionaryFromRequest(request, metricEnums);
                    var earlier = default(DateTime);
                    var later = default(DateTime);

                    var getter = GetLastAlertDate(request, usage, availableSources);
                    await getter.MoveNextAsync();

                    var previousEvaluation = getter.Current;

                    if (previousEvaluation.HasValue)
                    {
                        earlier = previousEvaluation.Value;
                        later = Clock.Now.ToUniversalTime();
                    }

                    sw.Stop();
                    usage.GatewayDuration += sw.ElapsedMilliseconds;

                    // The forecast is passed as default(Forecast).
                    await DisseminateHostSourceRequestParametersAndGetResultingHosts(
                        request: request,
                        mapper: this.ObjectMapper,
                        usage: usage,
                        tenant: tenant,
                        earlier: earlier,
                        later: later,
                        master: availableSources.Where(x => request.Fuentes.Any(y => y == x.Name)).ToArray(),
                        forecast: default(Forecast),
                        d: out Dictionary<string, MetricHostPair> hosts,
                        esConfigurationId: esConfig.EsConfigurationId,
                        step: steps);

                    sw.Restart();
                    EvaluationResponse resultingEvaluation = null!;
                    var missedHosts = new List<HostSourceDto>();

                    await DisseminateEvaluationRequestParametersAndGetResultingEvaluation(
                        request: request,
                        mapper: this.ObjectMapper,
                        usage: usage,
                        tenant: tenant,
                        hosts: hosts,
                        previousEvaluation: previousEvaluation,
                        missedHosts: missedHosts,
                        esSettings: esSettings,
                        esConfig: esConfig,
                        e: out resultingEvaluation!);

                    var missedSources = missedHosts.Select(x => x.Name).ToArray();

                    var allSources = request.Fuentes;
                    var computedSources = allSources.Where(x => !missedSources.Any(y => y == x)).ToArray();

                    if (request.Fuentes.Any() && computedSources.None())
                    {
                        await ReportLastEvaluationTimeZabbixUpdated(earlier, tenant, steps);

                        return new ObjectResult(new ZabbixUpdatedResponse
                        {
                            LastZabbixUpdate = earlier,
                            ReasonOfBeingOutdated = request.Fuentes.Count() > 1 ? ReasonOfZabbixUpdateBeingOutdated.OutagesOnAllAssets : ReasonOfZabbixUpdateBeingOutdated.OutagesOnSingleAsset
                        });
                    }

                    sw.Stop();
                    usage.ProcessDuration += sw.ElapsedMilliseconds;

                    sw.Restart();
                    var f = request.Fecha ?? Clock.Now.ToUniversalTime().Date;

                    var evaluationRequestConfigurationInfo = request?.Configuraciones?.Select(x => new EvaluationRequestConfigurationInfo
                    {
                        Id = x.Id,
                        Name = x.Name,
                        Kind = x.Kind,
                        MetricIds = x.MetricIds,
                        Threshold = x.Threshold,
                        Enabled = x.Enabled,
                    }).ToArray();

                    var evaluaicionConditionalFalsaEnEjecucion =
                        request?.Ejecucion is false &&
                        request.Configuraciones is not null &&
                        request.Configuraciones.Any(x => x.Kind == (int)ConfigurationKind.Conditional) &&
                        request.Receptiva is true;

                    var isPartialEvaluation = !(request.ConfiguracionesIds.IsNullOrEmpty() &&
                                                request.ConfigId == 2 &&
                                                request.MetricEnumIds.Contains("2506") &&
                                                request.MetricEnumIds.Contains("Condicional"));

                    var ev = await ComputeNewEvaluation(
                      config: config,
                      forecast: f,
                      overlaps: request.Sobreescribir,
                      receptive: request.Receptiva,
                      composed: evaluaicionConditionalFalsaEnEjecucion ? composed.Union(request.MetricEnumComplete.Where(x => composed.All(y => y.Metric != x.Name)).Select(x => new
                      {
                          Metric = x.Name,
                          Thresholds = new double[] { double.MaxValue, double.MaxValue, double.MaxValue, double.MaxValue }
                      })).ToArray() : composed,
                      evaluation: resultingEvaluation,
                      configurations: evaluationRequestConfigurationInfo ?? Array.Empty<EvaluationRequestConfigurationInfo>(),
                      configurationsIds: request.ConfiguracionesIds ?? Array.Empty<int>(),
                      esSettings: esSettings,
                      esConfig: esConfig,
                      destRep: request.DestinatarioReportesAlertas,
                      partial: isPartialEvaluation,
                      usage: usage);

                    ev.SourceIndex = (int)composed.SourcesBitmask();
                    ev.ExecutionLabel = GetExecutionLabel(request?.Ejecucion);

                    sw.Stop();
                    usage.ProcessDuration += sw.ElapsedMilliseconds;

                    // Saving depends on ev.Matches being non-null and on NoPersistir not being
                    // true.
                    if (ev.Matches is not null && !(request?.NoPersistir ?? false))
                    {
                        sw.Restart();
                        await StoreChangesAsync();
                        sw.Stop();
                        usage.ProcessDuration += sw.ElapsedMilliseconds;
                    }

                    sw.Restart();
                    var res = (EvaluationResponse?)null;
                    var roles = request.RolDestinatarios?.Where(x => x.Tipo == 2)?.Select(x => x.ExternalId) ?? new[] { "master_admin" };

                    await MapToResponseForCallerUserFullMetricResults(
                        evaluation: ev,
                        roles: roles,
                        usage: usage,
                        ret: r => res = r);

                    // The alert is created whatever the value of Receptiva.
                    Logger.Debug($"Creating alert '{res.Id}' ...");

                    await CreateAlert(
                        earlier: earlier,
                        later: later,
                        metricReportInformation: new MetricReportInformation
                        {
                            Evaluation = ev,
                            Configuration = config,
                            Metrics = metricEnums,
                            Tenant = tenant,
                        },
                        mailConfigurations: await SearchConfigurationRepository.GetAll()
                            .Where(x => mailConfigurationsIds.Contains(x.Id))
                            .ToArrayAsync(),
                        mailReceivers: new MailReceiversInformation
                        {
                            Groups = mailReceivers.Where(x => x.KindId == MailAddressKind.Gerency.Id),
                            Emails = mailReceivers.Where(x => x.KindId == MailAddressKind.Technical.Id),
                        },
                        installationDirectory: Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location),
                        eventsSelected: request.EventosSeleccionados,
                        usage: usage,
                        steps: steps,
                        baseUrl: request.BaseUrl);

                    sw.Stop();
                    usage.ProcessDuration += sw.ElapsedMilliseconds;

                    return new OkObjectResult(res);
                }
                catch (UserFriendlyException)
                {
                    usage.StatusCode = StatusCodes.Status400BadRequest;
                    throw;
                }
                catch (Exception)
                {
                    usage.StatusCode = StatusCodes.Status500InternalServerError;
                    throw;
                }
                finally
                {
                    overall.Stop();
                    usage.OverallDuration = overall.ElapsedMilliseconds;

                    await RegisterServiceUsageAsync(usage);

                    // This runs after usage is registered, on success and failure alike. The
                    // context goes first, then the RequiresNew scope.
                    Logger.Info($"{nameof(SourcesSearchV2Async)} dispose resources...");

                    #region Cierre de DbContext y UnitOfWork
                    cntx?.Dispose();
                    ancestors?.Dispose();
                    #endregion
                }
            }
            catch (UserFriendlyException ex)
            {
                Logger.Warn($"{nameof(SourcesSearchV2Async)} failed with UserFriendlyException.", ex);
                return BadRequest($"api/ldi/v2/{nameof(SourcesSearchV2Async)}", ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Error($"{nameof(SourcesSearchV2Async)} failed!", ex);
                return InternalServerError(ex, $"api/ldi/v2/{nameof(SourcesSearchV2Async)}");
            }
        }
        #endregion
    }
}
