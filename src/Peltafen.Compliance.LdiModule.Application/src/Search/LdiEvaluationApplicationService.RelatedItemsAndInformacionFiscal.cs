/*
 * Serves three tenant-scoped operations: a related-items search against Elasticsearch, a rewrite
 * of a stored evaluation, and a fiscal-information lookup by tax id. The two lookups share a
 * pattern. Each builds a ServiceUsage record with a status code and timings. It subscribes local
 * handlers to the search service's duration events only around the remote call, so the timings add
 * up into that record. A finally block then saves the record through RegisterServiceUsageAsync on
 * success and on failure. The update runs inside a unit of work for the current tenant and commits
 * only after SaveChangesAsync succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.Extensions;
using Abp.MultiTenancy;
using Abp.Runtime.Session;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.LdiModule.SearchEngines;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.SettingsModels;

namespace Peltafen.Compliance.LdiModule.Search
{
    public partial class LdiEvaluationApplicationService : LdiApplicationServiceBase, ILdiEvaluationApplicationService
    {
        /// <summary>
        /// Rejects the request before the stopwatch or usage record exists, so invalid calls are
        /// never audited.
        /// </summary>
        [HttpPost]
        public async Task<SearchSourcesOutput> SearchSourcesForRelatedItems(SearchSourcesForRelatedItemsInput input)
        {
            if (!input.SearchedDocument.IsPresent() && !input.SearchedIdTributaria.IsPresent())
            {
                // Pelo menos um dos dois termos deve estar presente
                throw new UserFriendlyException(L("Ldi.InvalidRequest"));
            }

            // ExcludeSource is required in addition to one of the two search terms.
            if(!input.ExcludeSource.IsPresent())
            {
                throw new UserFriendlyException(L("Ldi.InvalidRequest"));
            }

            var overall = new Stopwatch();
            overall.Start();
            // The tenant's lowercased tenancy name is prefixed with "ldi_" to form the client
            // index. For example, a tenancy "Norte" gives "ldi_norte", and a null name gives just
            // "ldi_".
            var tenantId = GetCurrentTenantIdOrCrash();
            var tenant = await _tenantManager.GetByIdAsync(tenantId);
            var clientIndexName = "ldi_" + tenant.TenancyName?.ToLower();
            // The status starts at 200, and each catch block overwrites it before the finally
            // block stores the record.
            var usage = new ServiceUsage
            {
                Kind = LdiServiceKind.OnLineSearchSourcesForRelatedItems,
                Caller = $"{GetType().Name}.SearchSourcesForRelatedItems",
                UserId = AbpSession.UserId,
                TenantId = tenantId,
                StatusCode = 200,
                UserAgent = "LdiModule LdiEvaluationApplicationService (OnLine Search) SearchSourcesForRelatedItems",
            };

            // Each handler adds the event's milliseconds to a nullable usage field. The ??= turns
            // a null into 0 first, so the first event stores its own value and later events add to
            // it.
            void preparationDuration(object sender, Diagnostics.StopwatchEventArgs e) =>
                usage.PreparationDuration = (usage.PreparationDuration ??= 0L) + e.ElapsedMilliseconds;
            void gatewayDuration(object sender, Diagnostics.StopwatchEventArgs e) =>
                usage.GatewayDuration = (usage.GatewayDuration ??= 0L) + e.ElapsedMilliseconds;
            void processDuration(object sender, Diagnostics.StopwatchEventArgs e) =>
                usage.ProcessDuration = (usage.ProcessDuration ??= 0L) + e.ElapsedMilliseconds;

            try
            {
                var step = new Stopwatch();
                step.Start();
                var elasticsearchSetting = await GetElasticSearchSettingsAsync();
                EnsureElasticSearchSearchSettings(elasticsearchSetting);
                // Garante que as fontes extra-request sejam válidas
                var availableSources = GetAvailableSources(tenantId)
                    .Select(x => ObjectMapper.Map<HostSourceDto>(x)).ToList();
                step.Stop();
                // This is a plain assignment, made before the handlers are subscribed, so
                // preparation events raised by the service add to this figure instead of replacing
                // it.
                usage.PreparationDuration = step.ElapsedMilliseconds;

                // Define o dicionário de palavras pesquisadas
                var searchTerms = new SourcesSearchTerms
                {
                    Document = input.SearchedDocument,
                    IdTributaria = input.SearchedIdTributaria,
                    Sources = availableSources.ToArray()
                };
                var service = new ElasticSearchService(
                    Logger, LocalizationManager,
                    new ExternalServiceEndpoint
                    {
                        BaseUri = elasticsearchSetting.BaseUri,
                        UserName = elasticsearchSetting.UserName,
                        Password = elasticsearchSetting.Password
                    },
                    elasticsearchSetting.IndexName, clientIndexName);
                // The handlers are attached only for the duration of SearchRelatedItems and
                // detached right after it returns.
                service.PreparationDuration += preparationDuration;
                service.GatewayDuration += gatewayDuration;
                service.ProcessDuration += processDuration;
                // The converter carries the search terms, including the tenant's available
                // sources, into SearchRelatedItems, which returns the SearchSourcesOutput handed
                // back to the caller.
                var converter = new SourcesSearchResultConverter<SearchSourcesOutput>(searchTerms);
                var searchResult = service.SearchRelatedItems(input, converter);
                service.ProcessDuration -= processDuration;
                service.GatewayDuration -= gatewayDuration;
                service.PreparationDuration -= preparationDuration;
                // The same stopwatch is reset and reused to time the sort. That time is added to
                // whatever ProcessDuration the service events already accumulated.
                step.Reset();
                step.Start();
                // Ordena os resultados
                if (null != searchResult.Hits && 0 < searchResult.Hits.Length)
                {
                    // Hits are ordered newest FechaNovedad first. A null or empty Hits array is
                    // left as it is.
                    searchResult.Hits = searchResult.Hits.OrderByDescending(x => x.FechaNovedad).ToArray();
                }
                step.Stop();
                usage.ProcessDuration += step.ElapsedMilliseconds;
                return searchResult;
            }
            catch (ArgumentException exc)
            {
                // An ArgumentException is recorded as 400 and its message is shown to the user.
                // Other failures get a generic localized message instead.
                usage.StatusCode = 400;
                Logger.Error("SearchSourcesForRelatedItems failed with ArgumentException.", exc);
                throw new UserFriendlyException(exc.Message);
            }
            catch (StatusCodeException exc)
            {
                // The upstream status code is kept for the audit, while the caller only sees the
                // generic see-log message.
                usage.StatusCode = exc.StatusCode;
                Logger.Error("SearchSourcesForRelatedItems failed with StatusCodeException.");
                Logger.Error(exc.ToString());
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            catch (UserFriendlyException exc)
            {
                // This catch is placed before the general Exception catch so the original
                // user-facing message is rethrown unchanged, with 500 recorded.
                usage.StatusCode = 500;
                Logger.Error("SearchSourcesForRelatedItems failed with UserFriendlyException.", exc);
                throw;
            }
            catch (Exception exc)
            {
                usage.StatusCode = 500;
                Logger.Error("SearchSourcesForRelatedItems failed!", exc);
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            finally
            {
                // This block runs on success and after every catch, so each call that passed
                // validation is audited with its overall duration.
                overall.Stop();
                usage.OverallDuration = overall.ElapsedMilliseconds;
                // Salva os dados da inserção/atualização na base de dados para auditoria
                await RegisterServiceUsageAsync(usage);
            }
        }

        /// <summary>
        /// Replaces the stored evaluation with the one described by the input. Changes become
        /// permanent only when uow.CompleteAsync is reached. Any exception skips that step.
        /// </summary>
        [HttpPost]
        public async Task UpdateRegisteredEvaluation(OnLineEvaluationInput input)
        {
            var userId = AbpSession.GetUserId();
            var tenantId = GetCurrentTenantIdOrCrash();
            using var tenancy = CurrentUnitOfWork.SetTenantId(tenantId);
            using var uow = UnitOfWorkManager.Begin();
            try
            {
                // Both disposables last for the whole try block and are released on success and on
                // failure alike.
                using var _ = LdiContextCounter.TrackContext(LdiContext);
                using var __ = EntityFrameworkCore.ComplianceEntityFrameworkCoreModule.EnsureAutoSaveChanges(LdiContext);
                // The evaluation the input describes (input.Evaluation holds the verdict)
                var inputEvaluation = ToRegisteredEvaluation(input, tenantId, userId);
                // Valida os dados da entidade principal
                var matches = inputEvaluation.Matches
                    .Where(x => "NOT" != x.Hit?.Fuente?.Kind?.Code).ToList();
                // Validate input
                if (null == matches || !matches.Any())
                {
                    // Matches whose hit's source kind code is "NOT" are dropped first. A match
                    // with a null Hit or missing kind still passes that filter. The request is
                    // refused only when no match remains.
                    throw new UserFriendlyException($"{L("Ldi.ArgumentNullOrEmpty")}: matches");
                }
                // Only bulletins flagged Register are stored. An empty result is logged as a
                // warning but does not stop the save.
                var bulletins = inputEvaluation.Bulletins
                    .Where(x => x.Register).ToList();
                if (null == bulletins || !bulletins.Any())
                {
                    Logger.Warn($"{GetType().Name}: obviously we're here without bulletins!");
                }
                // Insert or Update the Evaluation
                emPreferredTimeZoneId.Value = await _timeZoneService.CalculatePreferredTimezoneIdAsync(
                    await SettingManager.GetSettingValueAsync(Abp.Timing.TimingSettingNames.TimeZone), Abp.Timing.Clock.Provider, tenantId, userId);
                // A second evaluation is built with withItems: false. The filtered matches, labels
                // and bulletins are added to it below, so inputEvaluation serves only as the
                // source of those lists.
                var evaluation = ToRegisteredEvaluation(input, tenantId, userId, withItems: false);
                // For an existing id the stored evaluation is removed with its matches, labels and
                // bulletins, and the same instance is then written back with the new ones.
                // FirstAsync throws if that id does not exist.
                if (0L < input.EvaluationId)
                {
                    evaluation = await LdiContext.Evaluations.Include(x => x.Matches).Include(x => x.Bulletins).Include(x => x.Labels)
                        .Where(x => x.Id == input.EvaluationId).FirstAsync();
                    LdiContext.Evaluations.Remove(evaluation);
                }
                // Insert or Update the Source(s)
                foreach (var m in matches)
                {
                    // A match without a hit is skipped entirely and is not added to the
                    // evaluation.
                    if (null == m.Hit) continue;
                    if (null != m.Source)
                    {
                        // When the match has a Source, these hit fields are cleared. Because null
                        // values are ignored during serialization, they are left out of the stored
                        // JSON document.
                        m.Hit.Fuente = null;
                        m.Hit.Recordatorio = null;
                        m.Hit.Cedula = null;
                        m.Hit.Recurso = null;
                        m.Hit.Image = null;
                        m.Hit.Image1 = null;
                        m.Hit.Image2 = null;
                        m.Hit.Image3 = null;
                        m.Hit.Boletin = null;
                        m.Hit.Boletin2 = null;
                        m.Hit.Titulo = null;
                        m.Hit.Notificacion = null;
                        m.Hit.Firmantes = null;
                        m.Hit.Acto = null;
                        m.Hit.TituloSeccion = null;
                        m.Hit.ExternalSource = null;
                        m.Hit.SnippetFull = null;
                        m.Hit.SnippetPartial = null;
                    }
                    // The stored document is a JSON copy of the hit that leaves out null values.
                    // Numbers may also be read back from strings.
                    m.SerializedResponseDocument = JsonSerializer.Serialize(m.Hit, new JsonSerializerOptions
                    {
                        IgnoreNullValues = true,
                        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
                    });
                    // The match is added only after its serialized document is set.
                    evaluation.Matches.Add(m);
                }
                // Set the labels
                var insertedLabels = new List<string>();
                // The filter is lazy, so Contains sees labels added by earlier iterations of the
                // loop. This makes deduplication exact and case-sensitive: input "a", "a", "A"
                // stores "a" and "A". Blank labels and labels over 30 characters are dropped.
                var labels = InputLabels(input).Where(x =>
                        x.IsPresent() && x.Length <= 30 && !insertedLabels.Contains(x));
                foreach (var label in labels)
                {
                    insertedLabels.Add(label);
                    evaluation.Labels.Add(new EvaluationLabel
                    {
                        Label = label, TenantId = tenantId, CreatedBy = userId
                    });
                }
                // Set the bulletins
                evaluation.Bulletins.AddRange(bulletins);
                // Prepare do empuxo
                LdiContext.Evaluations.Update(evaluation);
                // For an existing id, this single save applies both the removal of the old graph
                // and the write of the rebuilt one.
                await LdiContext.SaveChangesAsync();
                await uow.CompleteAsync();
            }
            catch (Exception exc)
            {
                Logger.Error("UpdateRegisteredEvaluation failed!", exc);
                // Only a SqlException that is the direct inner exception is logged in detail. Its
                // number 1205 maps to the deadlock retry message. Every other failure surfaces the
                // outer exception's message.
                if (exc.InnerException is SqlException sqlexc)
                {
                    Logger.Error($"sqlexc.ErrorCode:{sqlexc.ErrorCode}");
                    Logger.Error($"sqlexc.LineNumber:{sqlexc.LineNumber}");
                    Logger.Error($"sqlexc.Number:{sqlexc.Number}");
                    Logger.Error($"sqlexc.Procedure:{sqlexc.Procedure}");
                    Logger.Error($"sqlexc.Source:{sqlexc.Source}");
                    Logger.Error($"sqlexc.State:{sqlexc.State}");
                    if (1205 == sqlexc.Number)
                    {
                        throw new UserFriendlyException(L("Ldi.DeadlockRetryAfterFewMinutes"));
                    }
                }
                // Unexpected error
                throw new UserFriendlyException(exc.Message);
            }
        }

        /// <summary>
        /// Fetches fiscal data for a tax id and turns error codes or error lists in the reply into
        /// localized messages. A blank or whitespace id is rejected before any usage record exists.
        /// Preparation time here comes only from service events.
        /// </summary>
        public async Task<InformacionFiscalOutput> GetInformacionFiscal(string idTributaria)
        {
            if (string.IsNullOrWhiteSpace(idTributaria))
            {
                throw new UserFriendlyException($"{L("Ldi.ArgumentNullOrEmpty")}: idTributaria");
            }
            var overall = new Stopwatch();
            overall.Start();
            var tenantId = GetCurrentTenantIdOrCrash();
            var usage = new ServiceUsage
            {
                Kind = LdiServiceKind.InformacionFiscal,
                Caller = $"{GetType().Name}.GetInformacionFiscal",
                UserId = AbpSession.UserId,
                TenantId = tenantId,
                StatusCode = 200,
                UserAgent = "LdiModule LdiEvaluationApplicationService (OnLine Search) GetInformacionFiscal",
            };

            void preparationDuration(object sender, Diagnostics.StopwatchEventArgs e) =>
                usage.PreparationDuration = (usage.PreparationDuration ??= 0L) + e.ElapsedMilliseconds;
            void gatewayDuration(object sender, Diagnostics.StopwatchEventArgs e) =>
                usage.GatewayDuration = (usage.GatewayDuration ??= 0L) + e.ElapsedMilliseconds;
            void processDuration(object sender, Diagnostics.StopwatchEventArgs e) =>
                usage.ProcessDuration = (usage.ProcessDuration ??= 0L) + e.ElapsedMilliseconds;

            try
            {
                var settings = await GetInformacionFiscalSearchSettingsAsync();
                EnsureInformacionFiscalSearchSettings(settings);
                var service = new InformacionFiscalSearchService(Logger, LocalizationManager, settings);
                service.PreparationDuration += preparationDuration;
                service.GatewayDuration += gatewayDuration;
                service.ProcessDuration += processDuration;
                // Message stays null for a clean reply. The checks run in order: Codigo first,
                // then ErrorConstancia, then a missing PersonaReturn.
                var searchResult = new InformacionFiscalOutput();
                var result = await service.GetInformacionFiscalAsync(idTributaria);
                searchResult.InformacionFiscal = result;
                searchResult.Message = null;
                if (searchResult.InformacionFiscal.Codigo != null)
                {
                    // The returned code is placed between two localized fragments to form a single
                    // message.
                    searchResult.Message = new[] { L("Ldi.RequestFailedCod_1") + searchResult.InformacionFiscal.Codigo + L("Ldi.RequestFailedCod_2") };
                }
                else if (searchResult.InformacionFiscal.PersonaReturn != null
                    && searchResult.InformacionFiscal.PersonaReturn.ErrorConstancia != null)
                {
                    // A single error becomes one line, the prefix followed by the error. Any other
                    // count puts the prefix alone in the first element and each error after it.
                    // For example, three errors give an array of four, and zero errors give just
                    // the prefix.
                    if (searchResult.InformacionFiscal.PersonaReturn.ErrorConstancia.Error.Length == 1)
                    {
                        searchResult.Message = new[] { L("Ldi.RequestFailedAFIP") + searchResult.InformacionFiscal.PersonaReturn.ErrorConstancia.Error[0] };
                    }
                    else
                    {
                        searchResult.Message = new string[searchResult.InformacionFiscal.PersonaReturn.ErrorConstancia.Error.Length + 1];
                        searchResult.Message[0] = L("Ldi.RequestFailedAFIP");
                        int i = 1;
                        foreach (var message in searchResult.InformacionFiscal.PersonaReturn.ErrorConstancia.Error)
                        {
                            searchResult.Message[i++] = message;
                        }
                    }
                }
                else if(searchResult.InformacionFiscal.PersonaReturn == null)
                {
                    searchResult.Message = new[] { L("Ldi.RequestFailedUnespectedError") };
                }
                // The handlers are detached only on this success path.
                service.ProcessDuration -= processDuration;
                service.GatewayDuration -= gatewayDuration;
                service.PreparationDuration -= preparationDuration;
                return searchResult;
            }
            catch (StatusCodeException exc)
            {
                usage.StatusCode = exc.StatusCode;
                Logger.Error("GetInformacionFiscal failed with StatusCodeException.", exc);
                // For 404, 502 and 503, a normal output is returned with the exception message and
                // null InformacionFiscal. The upstream status is still recorded. Any other status
                // becomes the generic see-log error.
                if(exc.StatusCode == 404 || exc.StatusCode == 502 || exc.StatusCode == 503)
                {
                    var searchResult = new InformacionFiscalOutput();
                    searchResult.Message = new[] { exc.Message };
                    searchResult.InformacionFiscal = null;
                    return searchResult;
                }
                else
                {
                    throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
                }
            }
            catch (Exception exc)
            {
                usage.StatusCode = 500;
                Logger.Error("GetInformacionFiscal failed!", exc);
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            finally
            {
                // Runs for the returned 404/502/503 outputs too, so those calls are audited with
                // their upstream status.
                overall.Stop();
                usage.OverallDuration = overall.ElapsedMilliseconds;
                // Salva os dados da inserção/atualização na base de dados para auditoria
                await RegisterServiceUsageAsync(usage);
            }
        }
    }
}
