/*
 * Runs two Ecuador pack searches (antecedentes penales and procesos judiciales) for the current
 * tenant through EcuadorSearchService, and records one ServiceUsage entry per validated call. Each
 * endpoint checks the input, builds the usage record, and reads the endpoint settings. It then
 * subscribes handlers that add the service's timing events into that record and runs the search. A
 * StatusCodeException becomes an unsuccessful result that carries its message. Any other exception
 * is logged and turned into a localized UserFriendlyException. The finally block stores the
 * overall elapsed time and registers the usage on every path.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.MultiTenancy;
using Abp.UI;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.LdiModule.SearchEngines.Packs;
using Peltafen.Compliance.LdiModule.SearchEngines.Packs.Ecuador;

namespace Peltafen.Compliance.LdiModule.Search 
{
    [AbpAuthorize(
        "Ldi.Tenant.Ui",
        "Ldi.Tenant.Ui.Search"
    ), MultiTenancySide(MultiTenancySides.Tenant)]
    public class LdiPackEcuadorApplicationService : LdiApplicationServiceBase, ILdiPackEcuadrApplicaionService
    {
        /// <summary>
        /// This is the class name with a trailing space; each method appends its own name, giving
        /// for example "LdiPackEcuadorApplicationService SearchAntecedentesPenales".
        /// </summary>
        private const string UserAgentPrefix = nameof(LdiPackEcuadorApplicationService) + " ";

        /// <summary>
        /// Reads both values from application-level settings (not tenant settings) on every call,
        /// without caching. The false argument turns off ABP's fallback to the setting's default
        /// value.
        /// </summary>
        private async Task<Peltafen.Compliance.SettingsModels.ExternalServiceEndpoint> GetPackEcuadorSettings()
        {
            return new Peltafen.Compliance.SettingsModels.ExternalServiceEndpoint 
            {
                BaseUri = await SettingManager.GetSettingValueForApplicationAsync("Ldi.Packs.Ecuador.BaseUri", false), 
                ApiKey = await SettingManager.GetSettingValueForApplicationAsync("Ldi.Packs.Ecuador.ApiKey", false)
            };
        }

        [HttpPost]
        public async Task<EcuadorAntecedentesPenalesPackSearchResult> SearchAntecedentesPenales(EcuadorAntecedentesPenalesPackSearchTerms input)
        {
            // Validation runs before the try, so a null input or a blank Identificacion throws to
            // the caller without timing or any usage record.
            if (string.IsNullOrWhiteSpace(input?.Identificacion))
                throw new ArgumentException(
                    "Argument: 'input.Identificacion' is null or empty.");

            var src = GetType().Name + "." + nameof(SearchAntecedentesPenales);
            var tenantId = GetCurrentTenantIdOrCrash();

            // The stopwatch starts after validation, so the overall duration covers the settings
            // lookup, service construction and the search itself.
            var overall = Stopwatch.StartNew();
            // StatusCode starts as 200 and is overwritten only by the catch blocks.
            var usage = new ServiceUsage 
            {
                Kind = LdiServiceKind.PackEcuadorAntecedentesPenales,
                Caller = src,  
                UserId = AbpSession.UserId,
                TenantId = tenantId,
                StatusCode = StatusCodes.Status200OK, 
                UserAgent = UserAgentPrefix + nameof(SearchAntecedentesPenales),  
            };

            // The handlers add to the totals rather than replace them. For example, two
            // Preparation events of 30 ms and 20 ms give PreparationDuration = 50; a null value
            // counts as 0.
            StopwatchEventHandler stopwatchPreparationDuration =
                (sender, e) => usage.PreparationDuration = (usage.PreparationDuration ?? 0) + e.ElapsedMilliseconds;

            StopwatchEventHandler stopwatchGatewayDuration =
                (sender, e) => usage.GatewayDuration = (usage.GatewayDuration ?? 0) + e.ElapsedMilliseconds;

            StopwatchEventHandler stopwatchProcessDuration =
                (sender, e) => usage.ProcessDuration = (usage.ProcessDuration ?? 0) + e.ElapsedMilliseconds;

            try 
            {
                // A new service is built per call, so a settings change applies to the next
                // request.
                var service = new EcuadorSearchService(Logger, LocalizationManager, 
                    await GetPackEcuadorSettings());

                // The handlers must be attached before the search runs, or the events it raises
                // would not reach the usage record.
                service.PreparationDuration += stopwatchPreparationDuration;
                service.GatewayDuration += stopwatchGatewayDuration;
                service.ProcessDuration += stopwatchProcessDuration;

                var result = await service.SearchAntecedentesPenalesAsync(input);

                service.ProcessDuration -= stopwatchProcessDuration;
                service.GatewayDuration -= stopwatchGatewayDuration;
                service.PreparationDuration -= stopwatchPreparationDuration;

                return result;
            }
            catch (StatusCodeException exception)
            {
                // The status code from the exception is recorded (for example 503 when the engine
                // is not configured), and the failure is returned as a result instead of thrown.
                usage.StatusCode = exception.StatusCode;
                Logger.Error(src + " failed with StatusCodeException.", exception);

                return new EcuadorAntecedentesPenalesPackSearchResult 
                {
                    Success = false, Message = exception.Message
                };
            }
            catch (Exception exception)
            {
                // The details go only to the log; the caller gets a generic localized message
                // while the usage record shows 500.
                usage.StatusCode = StatusCodes.Status500InternalServerError;

                Logger.Error(src + " failed!", exception);

                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            finally 
            {
                // This runs after a return, the handled result or the rethrown exception alike, so
                // every call that passed validation is registered exactly once with its overall
                // time.
                overall.Stop();
                usage.OverallDuration = overall.ElapsedMilliseconds;
                await RegisterServiceUsageAsync(usage);
            }
        }

        /// <summary>
        /// Mirrors SearchAntecedentesPenales step for step; only the usage kind, the user agent
        /// suffix, the service method and the result type differ.
        /// </summary>
        [HttpPost]
        public async Task<EcuadorProcesosJudicialesPackSearchResult> SearchProcesosJudiciales(EcuadorProcesosJudicialesPackSearchTerms input)
        {
            if (string.IsNullOrWhiteSpace(input?.Identificacion))
                throw new ArgumentException(
                    "Argument: 'input.Identificacion' is null or empty.");

            var src = GetType().Name + "." + nameof(SearchProcesosJudiciales);
            var tenantId = GetCurrentTenantIdOrCrash();

            var overall = Stopwatch.StartNew();
            var usage = new ServiceUsage 
            {
                Kind = LdiServiceKind.PackEcuadorProcesosJudiciales,
                Caller = src,  
                UserId = AbpSession.UserId,
                TenantId = tenantId,
                StatusCode = StatusCodes.Status200OK, 
                UserAgent = UserAgentPrefix + nameof(SearchProcesosJudiciales),  
            };

            StopwatchEventHandler stopwatchPreparationDuration =
                (sender, e) => usage.PreparationDuration = (usage.PreparationDuration ?? 0) + e.ElapsedMilliseconds;

            StopwatchEventHandler stopwatchGatewayDuration =
                (sender, e) => usage.GatewayDuration = (usage.GatewayDuration ?? 0) + e.ElapsedMilliseconds;

            StopwatchEventHandler stopwatchProcessDuration =
                (sender, e) => usage.ProcessDuration = (usage.ProcessDuration ?? 0) + e.ElapsedMilliseconds;

            try 
            {
                var service = new EcuadorSearchService(Logger, LocalizationManager, 
                    await GetPackEcuadorSettings());

                service.PreparationDuration += stopwatchPreparationDuration;
                service.GatewayDuration += stopwatchGatewayDuration;
                service.ProcessDuration += stopwatchProcessDuration;

                var result = await service.SearchProcesosJudicialesAsync(input);

                service.ProcessDuration -= stopwatchProcessDuration;
                service.GatewayDuration -= stopwatchGatewayDuration;
                service.PreparationDuration -= stopwatchPreparationDuration;

                return result;
            }
            catch (StatusCodeException exception)
            {
                usage.StatusCode = exception.StatusCode;
                Logger.Error(src + " failed with StatusCodeException.", exception);

                return new EcuadorProcesosJudicialesPackSearchResult 
                {
                    Success = false, Message = exception.Message
                };
            }
            catch (Exception exception)
            {
                usage.StatusCode = StatusCodes.Status500InternalServerError;

                Logger.Error(src + " failed!", exception);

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
