/*
 * Runs a bulletins search for the current tenant and records how it went as one ServiceUsage. The
 * engine's three stopwatch events feed local handlers that add to the usage's durations. Failures
 * other than a UserFriendlyException become a localized UserFriendlyException, with their status
 * code kept on the usage. The finally block registers the usage whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.LdiModule.SearchEngines;

namespace Peltafen.Compliance.LdiModule.Search
{
    public partial class LdiEvaluationApplicationService
    {
        /// <summary>
        /// Searches the bulletins index (Ldi.BO settings) for a name or a document; every call is
        /// recorded as BulletinsSearch usage.
        /// </summary>
        [HttpPost]
        public async Task<SearchBulletinsOutput> SearchBulletins(BulletinsSearchTerms input)
        {
            // A request with neither a name nor a document is rejected before the usage exists, so
            // it is never registered.
            if (input?.Query == null || (!input.Query.Name.IsPresent() && !input.Query.Document.IsPresent()))
            {
                throw new UserFriendlyException(L("Ldi.Search.EmptySearchRequest"));
            }

            var overall = Stopwatch.StartNew();
            var tenantId = GetCurrentTenantIdOrCrash();
            // Status 200 is assumed, and only the catch blocks change it. A UserFriendlyException
            // thrown inside the try passes through both handlers, so its usage is registered with
            // status 200.
            var usage = new ServiceUsage
            {
                Kind = LdiServiceKind.BulletinsSearch,
                Caller = $"{GetType().Name}.SearchBulletins",
                UserId = AbpSession.UserId,
                TenantId = tenantId,
                StatusCode = 200,
            };

            // Each handler adds rather than assigns, starting from zero while the duration is
            // null. Two gateway events of 40 and 60 ms leave GatewayDuration at 100.
            void preparationDuration(object sender, StopwatchEventArgs e) => usage.PreparationDuration = (usage.PreparationDuration ?? 0L) + e.ElapsedMilliseconds;
            void gatewayDuration(object sender, StopwatchEventArgs e) => usage.GatewayDuration = (usage.GatewayDuration ?? 0L) + e.ElapsedMilliseconds;
            void processDuration(object sender, StopwatchEventArgs e) => usage.ProcessDuration = (usage.ProcessDuration ?? 0L) + e.ElapsedMilliseconds;

            try
            {
                var settings = await GetBulletinsSearchSettingsAsync();
                EnsureBulletinsSearchSettings(settings);

                var countries = ObjectMapper.Map<List<HostBulletinsCountryDto>>(await _hostBulletinsCountryRepo.GetAllListAsync());
                var service = new BulletinsSearchService(Logger, LocalizationManager, settings);
                service.PreparationDuration += preparationDuration;
                service.GatewayDuration += gatewayDuration;
                service.ProcessDuration += processDuration;

                return await service.SearchAsync(input, new SearchBulletinsOutputConverter(input, countries));
            }
            catch (StatusCodeException exc)
            {
                // This handler must come before the general one so the engine's own HTTP status is
                // kept on the usage, for example 503 for missing settings.
                usage.StatusCode = exc.StatusCode;
                Logger.Error("SearchBulletins failed with StatusCodeException.", exc);
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            catch (Exception exc) when (exc is not UserFriendlyException)
            {
                usage.StatusCode = 500;
                Logger.Error("SearchBulletins failed!", exc);
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            finally
            {
                // The overall time covers loading settings and countries as well as the search. It
                // is taken before registration, so registering is not counted.
                overall.Stop();
                usage.OverallDuration = overall.ElapsedMilliseconds;
                await RegisterServiceUsageAsync(usage);
            }
        }
    }
}
