/*
 * Exposes HTTP GET lookups, one partial section of the evaluation service. Two query a
 * tenant-specific Elasticsearch index for corporate authorities and companies, and three call
 * external Colombian lookup services configured by endpoint settings. Every endpoint follows the
 * same sequence: validate input, start an overall stopwatch, fill a ServiceUsage record for the
 * current tenant, attach three handlers that add the search service's reported stage timings into
 * that record, call the service, and detach the handlers on success. A finally block then stops
 * the clock and registers the usage, whether the call succeeded or failed. Failures before the try
 * block (input checks, tenant lookup) register no usage.
 */
using Abp.Authorization;
using Abp.Collections.Extensions;
using Abp.Domain.Repositories;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;
using Abp.UI;
using Castle.Core.Logging;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.LdiModule;
using Peltafen.Compliance.LdiModule.Settings;
using Peltafen.Compliance.LdiModule.SearchEngines;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.SettingsModels;

namespace Peltafen.Compliance.LdiModule.Search
{
    public partial class LdiEvaluationApplicationService : LdiApplicationServiceBase, ILdiEvaluationApplicationService
    {
        /// <summary>
        /// Returns the authorities stored under one correlative number. It reads from the shared
        /// index named by the ES settings and the tenant's own "ldi_" index passed to
        /// ElasticSearchService.
        /// </summary>
        [HttpGet]
        public async Task<List<LdiModule.SearchEngines.IgjAutoridad>> GetCorporateMeshPersonas(string numeroCorrelativo)
        {
            // Blank or whitespace input is rejected before any timing or usage record exists, so
            // invalid requests are never counted.
            if (string.IsNullOrWhiteSpace(numeroCorrelativo))
            {
                throw new UserFriendlyException(L("Ldi.InvalidRequest"));
            }

            // Overall time starts here, so it also covers the tenant lookup and the final usage
            // registration's setup.
            Stopwatch overall = new Stopwatch();
            overall.Start();

            // The tenant id and tenant lookup sit outside the try block. An exception here reaches
            // the caller untranslated and no usage is registered.
            int tenantId = GetCurrentTenantIdOrCrash();

            var tenant = await _tenantManager.GetByIdAsync(tenantId);
            // Derives the per-tenant index name. For example, tenancy "Demo" gives "ldi_demo"; a
            // null TenancyName gives just "ldi_", because concatenating a null string adds
            // nothing.
            string clientIndexName = "ldi_" + tenant.TenancyName?.ToLower();

            // StatusCode starts at 200 and is changed only by the catch blocks, so a normal return
            // records 200.
            ServiceUsage usage = new ServiceUsage
            {
                Kind = LdiServiceKind.CorporateMeshEval,
                Caller = GetType().Name + ".GetCorporateMeshPersonas",
                UserId = AbpSession.UserId,
                TenantId = tenantId,
                StatusCode = 200,
                UserAgent = "LdiModule LdiEvaluationApplicationService (OnLine Search) GetCorporateMeshPersonas"
            };

            // The handlers capture the local usage object and add to the stage total instead of
            // replacing it. Several events from the service therefore sum, and the ?? 0 covers the
            // first event when the property is still null.
            StopwatchEventHandler preparationDuration = (sender, e) =>
                usage.PreparationDuration = (usage.PreparationDuration ?? 0) + e.ElapsedMilliseconds;

            StopwatchEventHandler gatewayDuration = (sender, e) =>
                usage.GatewayDuration = (usage.GatewayDuration ?? 0) + e.ElapsedMilliseconds;

            StopwatchEventHandler processDuration = (sender, e) =>
                usage.ProcessDuration = (usage.ProcessDuration ?? 0) + e.ElapsedMilliseconds;

            try
            {
                //Preparation Step
                Stopwatch preparation = new Stopwatch();
                preparation.Start();

                ElasticSeachSettings elasticSearchSettings = await GetElasticSearchSettingsAsync();
                EnsureElasticSearchSearchSettings(elasticSearchSettings);

                preparation.Stop();
                // This assignment sets the preparation total to the settings time. Service events
                // fire only after the handlers are attached below, so they add on top. For
                // example, 12 ms here plus a reported 5 ms gives 17.
                usage.PreparationDuration = preparation.ElapsedMilliseconds;

                ElasticSearchService service = new ElasticSearchService(
                    Logger,
                    LocalizationManager,
                    new ExternalServiceEndpoint
                    {
                        BaseUri = elasticSearchSettings.BaseUri,
                        UserName = elasticSearchSettings.UserName,
                        Password = elasticSearchSettings.Password,
                    },
                    elasticSearchSettings.IndexName,
                    clientIndexName
                );

                // Handlers must be attached before the search call, because timings reported by
                // the service are only recorded while they are subscribed.
                service.PreparationDuration += preparationDuration;
                service.GatewayDuration += gatewayDuration;
                service.ProcessDuration += processDuration;

                List<LdiModule.SearchEngines.IgjAutoridad> result =
                    service.GetAutoridadesPorNumeroCorrelativo(numeroCorrelativo);

                // Detaching happens only on the success path. An exception jumps straight to a
                // catch, but the service instance is local and is not reused.
                service.ProcessDuration -= processDuration;
                service.GatewayDuration -= gatewayDuration;
                service.PreparationDuration -= preparationDuration;

                return result;
            }
            catch (ArgumentException e)
            {
                usage.StatusCode = 400;
                Logger.Error("GetCorporateMeshPersonas failed with ArgumentException.", e);
                throw new UserFriendlyException(e.Message);
            }
            catch (StatusCodeException e)
            {
                // The upstream status is copied into usage as is. The full exception text is
                // logged separately so the user-facing message can stay generic.
                usage.StatusCode = e.StatusCode;
                Logger.Error("GetCorporateMeshPersonas failed with StatusCodeException.");
                Logger.Error(e.ToString());
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            catch (UserFriendlyException e)
            {
                // A UserFriendlyException, such as one from the settings check, is rethrown
                // unchanged with its original stack but is recorded as 500. It must precede the
                // general Exception catch, or that catch would absorb it.
                usage.StatusCode = 500;
                Logger.Error("GetCorporateMeshPersonas failed with UserFriendlyException.", e);
                throw;
            }
            catch (Exception e)
            {
                usage.StatusCode = 500;
                Logger.Error("GetCorporateMeshPersonas failed!", e);
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            finally
            {
                // The finally block runs after a catch rethrows, so failed calls are registered
                // with their error status. If RegisterServiceUsageAsync throws, that exception
                // replaces the result or the one already in flight.
                overall.Stop();
                usage.OverallDuration = overall.ElapsedMilliseconds;
                await RegisterServiceUsageAsync(usage);
            }
        }

        /// <summary>
        /// Looks up companies in two searches: first the authorities linked to a person's document,
        /// then the companies for those authorities' correlative numbers.
        /// </summary>
        [HttpGet]
        public async Task<List<LdiModule.SearchEngines.IgjSociedad>> GetCorporateMeshSociedades(string numeroDocumento, string tipoDocumento)
        {
            // Both the document number and the document type are required. Either one blank
            // rejects the request without recording usage.
            if (string.IsNullOrWhiteSpace(numeroDocumento) || string.IsNullOrWhiteSpace(tipoDocumento))
            {
                throw new UserFriendlyException(L("Ldi.InvalidRequest"));
            }

            Stopwatch overall = new Stopwatch();
            overall.Start();

            int tenantId = GetCurrentTenantIdOrCrash();

            var tenant = await _tenantManager.GetByIdAsync(tenantId);
            string clientIndexName = "ldi_" + tenant.TenancyName?.ToLower();

            ServiceUsage usage = new ServiceUsage
            {
                Kind = LdiServiceKind.CorporateMeshEval,
                Caller = GetType().Name + ".GetCorporateMeshSociedades",
                UserId = AbpSession.UserId,
                TenantId = tenantId,
                StatusCode = 200,
                UserAgent = "LdiModule LdiEvaluationApplicationService (OnLine Search) GetCorporateMeshSociedades"
            };

            StopwatchEventHandler preparationDuration = (sender, e) =>
                usage.PreparationDuration = (usage.PreparationDuration ?? 0) + e.ElapsedMilliseconds;

            StopwatchEventHandler gatewayDuration = (sender, e) =>
                usage.GatewayDuration = (usage.GatewayDuration ?? 0) + e.ElapsedMilliseconds;

            StopwatchEventHandler processDuration = (sender, e) =>
                usage.ProcessDuration = (usage.ProcessDuration ?? 0) + e.ElapsedMilliseconds;

            try
            {
                //Preparation Step
                Stopwatch preparation = new Stopwatch();
                preparation.Start();

                ElasticSeachSettings elasticSearchSettings = await GetElasticSearchSettingsAsync();
                EnsureElasticSearchSearchSettings(elasticSearchSettings);

                preparation.Stop();
                usage.PreparationDuration = preparation.ElapsedMilliseconds;

                ElasticSearchService service = new ElasticSearchService(
                    Logger,
                    LocalizationManager,
                    new ExternalServiceEndpoint
                    {
                        BaseUri = elasticSearchSettings.BaseUri,
                        UserName = elasticSearchSettings.UserName,
                        Password = elasticSearchSettings.Password,
                    },
                    elasticSearchSettings.IndexName,
                    clientIndexName
                );

                service.PreparationDuration += preparationDuration;
                service.GatewayDuration += gatewayDuration;
                service.ProcessDuration += processDuration;

                // The first search yields authority rows. Only their NumeroCorrelativo values feed
                // the second search.
                List<LdiModule.SearchEngines.IgjAutoridad> listAutoridades =
                    service.GetAutoridadesDelDocumentoAgrupandoNumeroCorrelativo(numeroDocumento, tipoDocumento);

                // With no authorities, the second search is skipped and an empty list returns. The
                // finally block still registers usage with status 200.
                if (listAutoridades.Count == 0)
                {
                    return new List<LdiModule.SearchEngines.IgjSociedad>(0);
                }

                // The correlative numbers are passed as one array in list order. For example,
                // authorities with numbers A and B query companies for [A, B].
                var result = service.GetSociedadesPorNumeroCorrelativo(
                    listAutoridades
                        .Select(x => x.NumeroCorrelativo)
                        .ToArray()
                );

                service.ProcessDuration -= processDuration;
                service.GatewayDuration -= gatewayDuration;
                service.PreparationDuration -= preparationDuration;

                return result;
            }
            catch (ArgumentException e)
            {
                usage.StatusCode = 400;
                Logger.Error("GetCorporateMeshSociedades failed with ArgumentException.", e);
                throw new UserFriendlyException(e.Message);
            }
            catch (StatusCodeException e)
            {
                usage.StatusCode = e.StatusCode;
                Logger.Error("GetCorporateMeshSociedades failed with StatusCodeException.");
                Logger.Error(e.ToString());
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            catch (UserFriendlyException e)
            {
                usage.StatusCode = 500;
                Logger.Error("GetCorporateMeshSociedades failed with UserFriendlyException.", e);
                throw;
            }
            catch (Exception e)
            {
                usage.StatusCode = 500;
                Logger.Error("GetCorporateMeshSociedades failed!", e);
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            finally
            {
                overall.Stop();
                usage.OverallDuration = overall.ElapsedMilliseconds;
                await RegisterServiceUsageAsync(usage);
            }
        }

        /// <summary>
        /// Returns the tenant's search configuration flagged IsDefault, or null when none exists.
        /// If several rows match, FirstOrDefault takes whichever comes first from the repository.
        /// </summary>
        private SearchConfiguration GetDefaultSearchConfiguration(int tenantId)
        {
            return _searchConfigurationRepo.FirstOrDefault(x =>
                x.TenantId == tenantId && x.IsDefault
            );
        }

        /// <summary>
        /// Reads the four application-level Elasticsearch settings one after another on each call.
        /// Nothing is cached between requests, so setting changes apply to the next request.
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
        /// Builds an endpoint carrying only a base URI from the "Ldi.IF.Endpoint" setting. No
        /// credentials are set on it.
        /// </summary>
        private async Task<ExternalServiceEndpoint> GetInformacionFiscalSearchSettingsAsync()
        {
            return new ExternalServiceEndpoint
            {
                BaseUri = await SettingManager.GetSettingValueForApplicationAsync("Ldi.IF.Endpoint", false)
            };
        }

        /// <summary>
        /// Looks up a Muisca record by identification and wraps it with optional messages. Known
        /// not-found statuses become a normal response instead of an error.
        /// </summary>
        [HttpGet]
        public async Task<PackColombiaMuiscaOutput> GetPackColombiaMuisca(string identificacion)
        {
            // Unlike the Elasticsearch endpoints, the error names the missing parameter by
            // appending it to the localized text.
            if (string.IsNullOrWhiteSpace(identificacion))
            {
                throw new UserFriendlyException(L("Ldi.ArgumentNullOrEmpty") + ": identificacion");
            }

            Stopwatch overall = new Stopwatch();
            overall.Start();

            // Only the tenant id is needed here. No tenant entity is loaded because no per-tenant
            // index is involved.
            int tenantId = GetCurrentTenantIdOrCrash();

            ServiceUsage usage = new ServiceUsage
            {
                Kind = LdiServiceKind.PackColombiaMuisca,
                Caller = GetType().Name + ".GetPackColombiaMuisca",
                UserId = AbpSession.UserId,
                TenantId = tenantId,
                StatusCode = 200,
                UserAgent = "LdiModule LdiEvaluationApplicationService (OnLine Search) GetPackColombiaMuisca"
            };

            StopwatchEventHandler preparationDuration = (sender, e) =>
                usage.PreparationDuration = (usage.PreparationDuration ?? 0) + e.ElapsedMilliseconds;

            StopwatchEventHandler gatewayDuration = (sender, e) =>
                usage.GatewayDuration = (usage.GatewayDuration ?? 0) + e.ElapsedMilliseconds;

            StopwatchEventHandler processDuration = (sender, e) =>
                usage.ProcessDuration = (usage.ProcessDuration ?? 0) + e.ElapsedMilliseconds;

            try
            {
                // The endpoint URI is read from settings on every call, so a changed setting takes
                // effect on the next request.
                ExternalServiceEndpoint servEndpoint = new ExternalServiceEndpoint
                {
                    BaseUri = await SettingManager.GetSettingValueForApplicationAsync(LdiSettingsNames.PackColombiaMuiscaSearch.Endpoint)
                };

                PackColombiaMuiscaSearchService service = new PackColombiaMuiscaSearchService(Logger, LocalizationManager, servEndpoint);

                service.PreparationDuration += preparationDuration;
                service.GatewayDuration += gatewayDuration;
                service.ProcessDuration += processDuration;

                var result = new PackColombiaMuiscaOutput
                {
                    PackColombiaMuisca = await service.GetPackColombiaMuiscaAsync(identificacion),
                    Message = null
                };
                // A non-null Codigo is treated as a service-side error code. It is embedded
                // between two localized fragments; for example, code "E1" gives the first
                // fragment, then "E1", then the second fragment.
                if (result.PackColombiaMuisca.Codigo != null)
                {
                    result.Message = new[]
                    {
                        L("Ldi.RequestFailedCod_1")+result.PackColombiaMuisca.Codigo+L("Ldi.RequestFailedCod_2")
                    };
                }
                else if (result.PackColombiaMuisca.Denominacion == null || result.PackColombiaMuisca.Denominacion == "")
                {
                    // With no error code, a null or empty Denominacion yields the unexpected-error
                    // message. Otherwise Message stays null, which callers can read as a clean
                    // result.
                    result.Message = new[] { L("Ldi.RequestFailedUnespectedError") };
                }

                service.ProcessDuration -= processDuration;
                service.GatewayDuration -= gatewayDuration;
                service.PreparationDuration -= preparationDuration;

                return result;
            }
            catch (StatusCodeException e)
            {
                usage.StatusCode = e.StatusCode;

                Logger.Error("GetPackColombiaMuisca failed with StatusCodeException.", e);
                // These four statuses return an output with a null payload and the exception
                // message, so the HTTP response succeeds while usage keeps the upstream code. For
                // example, a 404 records StatusCode 404 and Message holds the exception message.
                if (e.StatusCode == 400 || e.StatusCode == 404 || e.StatusCode == 502 || e.StatusCode == 503) //Errores de empresa no encontrada
                {
                    return new PackColombiaMuiscaOutput
                    {
                        PackColombiaMuisca = null,
                        Message = new[]
                        {
                            e.Message
                        }
                    };
                }
                // Any other upstream status is still recorded as-is in usage, but the caller gets
                // the generic localized failure.
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            catch (Exception e)
            {
                // There is no ArgumentException case here, so argument errors fall into this block
                // and are recorded as 500.
                usage.StatusCode = 500;

                Logger.Error("GetPackColombiaMuisca failed!", e);
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            finally
            {
                overall.Stop();
                usage.OverallDuration = overall.ElapsedMilliseconds;
                await RegisterServiceUsageAsync(usage);
            }
        }

        /// <summary>
        /// Queries the RF service for a person. Person type and identification type default to
        /// "natural" and "cc", and usage is recorded under the PackColombiaContraloria kind.
        /// </summary>
        [HttpGet]
        public async Task<PackColombiaRFOutput> GetPackColombiaRF(string identificacion, string tipo_persona = "natural", string tipo_identificacion = "cc")
        {
            if (string.IsNullOrWhiteSpace(identificacion))
            {
                throw new UserFriendlyException(L("Ldi.ArgumentNullOrEmpty") + ": identificacion");
            }
            // An explicitly blank value is normalized to the same default as an omitted one, so ""
            // and "   " both become "natural".
            if (string.IsNullOrWhiteSpace(tipo_persona))
            {
                tipo_persona = "natural";
            }
            // Like the person type, a blank identification type falls back to "cc" instead of
            // being rejected.
            if (string.IsNullOrWhiteSpace(tipo_identificacion))
            {
                tipo_identificacion = "cc";
            }

            Stopwatch overall = new Stopwatch();
            overall.Start();

            int tenantId = GetCurrentTenantIdOrCrash();

            ServiceUsage usage = new ServiceUsage
            {
                Kind = LdiServiceKind.PackColombiaContraloria,
                Caller = GetType().Name + ".GetPackColombiaRF",
                UserId = AbpSession.UserId,
                TenantId = tenantId,
                StatusCode = 200,
                UserAgent = "LdiModule LdiEvaluationApplicationService (OnLine Search) GetPackColombiaRF"
            };

            StopwatchEventHandler preparationDuration = (sender, e) =>
                usage.PreparationDuration = (usage.PreparationDuration ?? 0) + e.ElapsedMilliseconds;

            StopwatchEventHandler gatewayDuration = (sender, e) =>
                usage.GatewayDuration = (usage.GatewayDuration ?? 0) + e.ElapsedMilliseconds;

            StopwatchEventHandler processDuration = (sender, e) =>
                usage.ProcessDuration = (usage.ProcessDuration ?? 0) + e.ElapsedMilliseconds;

            try
            {
                ExternalServiceEndpoint servEndpoint = new ExternalServiceEndpoint
                {
                    BaseUri = await SettingManager.GetSettingValueForApplicationAsync(LdiSettingsNames.PackColombiaRFSearch.Endpoint)
                };

                PackColombiaRFSearchService service = new PackColombiaRFSearchService(Logger, LocalizationManager, servEndpoint);

                service.PreparationDuration += preparationDuration;
                service.GatewayDuration += gatewayDuration;
                service.ProcessDuration += processDuration;

                var result = new PackColombiaRFOutput
                {
                    PackColombiaRF = await service.GetPackColombiaRFAsync(identificacion, tipo_persona, tipo_identificacion),
                    Message = null
                };
                // A null payload is not an error status. The response carries the unexpected-error
                // message, and usage keeps 200.
                if (result.PackColombiaRF == null)
                {
                    result.Message = new[] { L("Ldi.RequestFailedUnespectedError") };
                }

                service.ProcessDuration -= processDuration;
                service.GatewayDuration -= gatewayDuration;
                service.PreparationDuration -= preparationDuration;

                return result;
            }
            catch (StatusCodeException e)
            {
                usage.StatusCode = e.StatusCode;

                Logger.Error("GetPackColombiaRF failed with StatusCodeException.", e);
                // Uses the same four-status rule as the Muisca lookup: the upstream message is
                // returned in Message with a null payload instead of throwing.
                if (e.StatusCode == 400 || e.StatusCode == 404 || e.StatusCode == 502 || e.StatusCode == 503) //Errores de empresa no encontrada
                {
                    return new PackColombiaRFOutput
                    {
                        PackColombiaRF = null,
                        Message = new[]
                        {
                            e.Message
                        }
                    };
                }
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            catch (Exception e)
            {
                usage.StatusCode = 500;

                Logger.Error("GetPackColombiaRF failed!", e);
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            finally
            {
                overall.Stop();
                usage.OverallDuration = overall.ElapsedMilliseconds;
                await RegisterServiceUsageAsync(usage);
            }
        }

        /// <summary>
        /// Searches RUES by identification, by name, or both. Neither parameter is required, so a
        /// call with both empty still reaches the service.
        /// </summary>
        [HttpGet]
        public async Task<PackColombiaRUESOutput> GetPackColombiaRUES(string identificacion = "", string denominacion = "")
        {
            // Null or whitespace is normalized to an empty string, so the service never receives
            // null. For example, "  " becomes "".
            if (string.IsNullOrWhiteSpace(identificacion))
            {
                identificacion = "";
            }
            if (string.IsNullOrWhiteSpace(denominacion))
            {
                denominacion = "";
            }

            Stopwatch overall = new Stopwatch();
            overall.Start();

            int tenantId = GetCurrentTenantIdOrCrash();

            ServiceUsage usage = new ServiceUsage
            {
                Kind = LdiServiceKind.PackColombiaRUES,
                Caller = GetType().Name + ".GetPackColombiaRUES",
                UserId = AbpSession.UserId,
                TenantId = tenantId,
                StatusCode = 200,
                UserAgent = "LdiModule LdiEvaluationApplicationService (OnLine Search) GetPackColombiaRUES"
            };

            StopwatchEventHandler preparationDuration = (sender, e) =>
                usage.PreparationDuration = (usage.PreparationDuration ?? 0) + e.ElapsedMilliseconds;

            StopwatchEventHandler gatewayDuration = (sender, e) =>
                usage.GatewayDuration = (usage.GatewayDuration ?? 0) + e.ElapsedMilliseconds;

            StopwatchEventHandler processDuration = (sender, e) =>
                usage.ProcessDuration = (usage.ProcessDuration ?? 0) + e.ElapsedMilliseconds;

            try
            {
                ExternalServiceEndpoint servEndpoint = new ExternalServiceEndpoint
                {
                    BaseUri = await SettingManager.GetSettingValueForApplicationAsync(LdiSettingsNames.PackColombiaRUESSearch.Endpoint)
                };

                PackColombiaRUESSearchService service = new PackColombiaRUESSearchService(Logger, LocalizationManager, servEndpoint);

                service.PreparationDuration += preparationDuration;
                service.GatewayDuration += gatewayDuration;
                service.ProcessDuration += processDuration;

                var result = new PackColombiaRUESOutput
                {
                    PackColombiaRUES = await service.GetPackColombiaRUESAsync(identificacion, denominacion),
                    Message = null
                };
                // A null RUES payload gets the unexpected-error message while the recorded status
                // stays 200.
                if (result.PackColombiaRUES == null)
                {
                    result.Message = new[] { L("Ldi.RequestFailedUnespectedError") };
                }

                service.ProcessDuration -= processDuration;
                service.GatewayDuration -= gatewayDuration;
                service.PreparationDuration -= preparationDuration;

                return result;
            }
            catch (StatusCodeException e)
            {
                usage.StatusCode = e.StatusCode;

                Logger.Error("GetPackColombiaRUES failed with StatusCodeException.", e);
                // Status 400, 404, 502 and 503 return a payload-less output carrying the exception
                // message. Every other status takes the throw below.
                if (e.StatusCode == 400 || e.StatusCode == 404 || e.StatusCode == 502 || e.StatusCode == 503) //Errores de empresa no encontrada
                {
                    return new PackColombiaRUESOutput
                    {
                        PackColombiaRUES = null,
                        Message = new[]
                        {
                            e.Message
                        }
                    };
                }
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            catch (Exception e)
            {
                usage.StatusCode = 500;

                Logger.Error("GetPackColombiaRUES failed!", e);
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            finally
            {
                overall.Stop();
                usage.OverallDuration = overall.ElapsedMilliseconds;
                await RegisterServiceUsageAsync(usage);
            }
        }
    }
}
