/*
 * Runs searches against an external search service with argument checks, result merging and timing
 * events, delegating the gateway work to a private SourcesSearchService instance. Each public
 * method checks its arguments, attaches three forwarding handlers to the inner service's stopwatch
 * events, awaits the inner call and detaches the handlers in a finally block. Listeners on this
 * class therefore see the inner timings only while one of its calls runs. SearchAsync splits the
 * requested sources between the general index and the client's own index (Kind.Code "OWN"),
 * queries each one that is needed, and merges the two results. When name and document are both
 * required, it runs a name search and a document search separately and keeps only the hits that
 * agree on both.
 */
using Castle.Core.Logging;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.LdiModule.Search;
using Peltafen.Compliance.SettingsModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Abp.Localization;

namespace Peltafen.Compliance.LdiModule.SearchEngines
{
    internal sealed class SourcesSearchProcessService
    {
        /// <summary>
        /// Used as the Target of the readable error details that SearchImplAsync adds when an index
        /// is missing.
        /// </summary>
        const string Target = "SourcesSearchProcessService";

        readonly ILogger _logger;
        readonly ILocalizationManager _lm;
        readonly ExternalServiceEndpoint _settings;
        /// <summary>
        /// Index queried for every source whose Kind.Code is not "OWN"; _clientIndexName below
        /// receives the "OWN" sources.
        /// </summary>
        readonly string _indexName;
        readonly string _clientIndexName;
        /// <summary>
        /// Built in the constructor from the same logger, localization manager and settings; every
        /// public method delegates its gateway work to it.
        /// </summary>
        readonly SourcesSearchService _sourcesSearchService;

        public SourcesSearchProcessService(ILogger logger, ILocalizationManager localizationManager, ExternalServiceEndpoint settings, string indexName, string clientIndexName)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _lm = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // Whitespace-only index names are rejected as well as null and empty ones.
            if (string.IsNullOrWhiteSpace(indexName)) throw new ArgumentException("Argument indexName is null or empty.");
            _indexName = indexName;
            if (string.IsNullOrWhiteSpace(clientIndexName)) throw new ArgumentException("Argument clientIndexName is null or empty.");
            _clientIndexName = clientIndexName;
            _sourcesSearchService = new SourcesSearchService(logger, localizationManager, settings);
        }

        /// <summary>
        /// Raised by forwarding the inner service's events through the handlers below; SearchAsync
        /// also raises ProcessDuration directly for its own merge step.
        /// </summary>
        public event StopwatchEventHandler PreparationDuration;
        public event StopwatchEventHandler GatewayDuration;
        public event StopwatchEventHandler ProcessDuration;

        /// <summary>
        /// The sender from the inner service is passed through unchanged, so forwarded events carry
        /// the inner service as sender, while the merge timing raised by SearchAsync carries this
        /// instance.
        /// </summary>
        void PreparationDurationHandler(object s, StopwatchEventArgs e) => PreparationDuration?.Invoke(s, e);
        void GatewayDurationHandler(object s, StopwatchEventArgs e) => GatewayDuration?.Invoke(s, e);
        void ProcessDurationHandler(object s, StopwatchEventArgs e) => ProcessDuration?.Invoke(s, e);


        /// <summary>
        /// Looks up texts from the "Ldi" localization source, for exception messages and readable
        /// error details.
        /// </summary>
        string L(string name) => _lm.GetString("Ldi", name);

        /// <summary>
        /// Flags are combined with OR into whatever SystemResult already holds and are never
        /// cleared. A result with 3 hits and HasDocumentHits true gains DocumentResults, and the
        /// same result with HasDocumentHits false gains NameResults. A result whose Hits is null or
        /// empty gains NoMatch.
        /// </summary>
        static void ComputeSystemResult(ISourcesSearchResult result)
        {
            if (result.Hits?.Length > 0)
                result.SystemResult |= result.HasDocumentHits ? MatchResult.DocumentResults : MatchResult.NameResults;
            else
                result.SystemResult |= MatchResult.NoMatch;
        }

        public async Task<IgjAutoridad> FindOneAutoridadDelDocumentoAsync(string numeroDocumento, string tipoDocumento = "1")
        {
            if (string.IsNullOrEmpty(numeroDocumento)) throw new ArgumentException($"{L("Ldi.ArgumentNullOrEmpty")}: {nameof(numeroDocumento)}");
            if (string.IsNullOrEmpty(tipoDocumento)) throw new ArgumentException($"{L("Ldi.ArgumentNullOrEmpty")}: {nameof(tipoDocumento)}");
            // Handlers are attached only for this call and detached in finally, even when the
            // inner call throws, so the inner service stops forwarding once the call ends.
            _sourcesSearchService.PreparationDuration += PreparationDurationHandler;
            _sourcesSearchService.GatewayDuration += GatewayDurationHandler;
            _sourcesSearchService.ProcessDuration += ProcessDurationHandler;
            try
            {
                return await _sourcesSearchService.FindOneAutoridadDelDocumentoAsync(numeroDocumento, tipoDocumento);
            }
            finally
            {
                _sourcesSearchService.ProcessDuration -= ProcessDurationHandler;
                _sourcesSearchService.GatewayDuration -= GatewayDurationHandler;
                _sourcesSearchService.PreparationDuration -= PreparationDurationHandler;
            }
        }

        public async Task<List<IgjAutoridad>> GetAutoridadesDeSociedadAsync(string numeroCorrelativo)
        {
            if (string.IsNullOrWhiteSpace(numeroCorrelativo)) throw new ArgumentException($"{L("Ldi.ArgumentNullOrEmpty")}: {nameof(numeroCorrelativo)}");
            _sourcesSearchService.PreparationDuration += PreparationDurationHandler;
            _sourcesSearchService.GatewayDuration += GatewayDurationHandler;
            _sourcesSearchService.ProcessDuration += ProcessDurationHandler;
            try
            {
                return await _sourcesSearchService.GetAutoridadesPorNumeroCorrelativoAsync(numeroCorrelativo);
            }
            finally
            {
                _sourcesSearchService.ProcessDuration -= ProcessDurationHandler;
                _sourcesSearchService.GatewayDuration -= GatewayDurationHandler;
                _sourcesSearchService.PreparationDuration -= PreparationDurationHandler;
            }
        }

        public async Task<List<IgjSociedad>> GetSociedadesRelacionadasAPersonaConDocumentoAsync(string numeroDocumento, string tipoDocumento = "1")
        {
            if (string.IsNullOrEmpty(numeroDocumento)) throw new ArgumentException($"{L("Ldi.ArgumentNullOrEmpty")}: {nameof(numeroDocumento)}");
            if (string.IsNullOrEmpty(tipoDocumento)) throw new ArgumentException($"{L("Ldi.ArgumentNullOrEmpty")}: {nameof(tipoDocumento)}");
            _sourcesSearchService.PreparationDuration += PreparationDurationHandler;
            _sourcesSearchService.GatewayDuration += GatewayDurationHandler;
            _sourcesSearchService.ProcessDuration += ProcessDurationHandler;
            try
            {
                // Two gateway steps: first the person's authority records grouped by
                // NumeroCorrelativo, then the companies for those numbers.
                var authorities = await _sourcesSearchService.GetAutoridadesDelDocumentoAgrupandoNumeroCorrelativoAsync(numeroDocumento, tipoDocumento);
                // Returning early skips the second gateway call when the person has no authority
                // records.
                if (authorities.Count == 0) return new List<IgjSociedad>(0);
                return await _sourcesSearchService.GetSociedadesPorNumeroCorrelativoAsync(authorities.Select(x => x.NumeroCorrelativo).ToArray());
            }
            finally
            {
                _sourcesSearchService.ProcessDuration -= ProcessDurationHandler;
                _sourcesSearchService.GatewayDuration -= GatewayDurationHandler;
                _sourcesSearchService.PreparationDuration -= PreparationDurationHandler;
            }
        }

        /// <summary>
        /// With no client-index result, the general result itself is returned after its
        /// SystemResult is computed, without a copy. Otherwise a new result keeps the widest score
        /// range and the summed count. For example, general Max 8, Min 2, count 5 plus client Max
        /// 10, Min 3, count 4 gives Max 10, Min 2, count 9.
        /// </summary>
        static TResult MergeResults<TResult>(TResult sourcesResult, TResult clientSourcesResult) where TResult : ISourcesSearchResult, new()
        {
            if (clientSourcesResult is null) { ComputeSystemResult(sourcesResult); return sourcesResult; }

            // SystemResult and IncludesOwnSources come only from the general result, and
            // ComputeSystemResult later adds to that SystemResult.
            var result = new TResult
            {
                MatchCount = sourcesResult.MatchCount,
                MaxScore = sourcesResult.MaxScore,
                MinScore = sourcesResult.MinScore,
                SystemResult = sourcesResult.SystemResult,
                IncludesOwnSources = sourcesResult.IncludesOwnSources
            };

            if (clientSourcesResult.MaxScore > result.MaxScore) result.MaxScore = clientSourcesResult.MaxScore;
            if (clientSourcesResult.MinScore < result.MinScore) result.MinScore = clientSourcesResult.MinScore;
            result.MatchCount = result.MatchCount + clientSourcesResult.MatchCount;

            var hits = new List<Hit>(1024);
            // Hits are concatenated with general hits first and duplicates kept; null or empty
            // arrays are skipped.
            if (sourcesResult.Hits?.Length > 0) hits.AddRange(sourcesResult.Hits);
            if (clientSourcesResult.Hits?.Length > 0) hits.AddRange(clientSourcesResult.Hits);
            result.Hits = hits.ToArray();
            // HasDocumentHits is recomputed from the per-hit flags rather than copied from either
            // input.
            result.HasDocumentHits = result.Hits.Any(x => x.IsDocumentMatch);

            ComputeSystemResult(result);
            return result;
        }

        public async Task<TResult> SearchAsync<TResult, TResultConverter>(SourcesSearchTerms terms, TResultConverter converter)
            where TResult : ISourcesSearchResult, new()
            where TResultConverter : JsonConverter<TResult>, ISourcesSearchResultConverter
        {
            if (terms is null) throw new ArgumentNullException(nameof(terms));
            if (converter is null) throw new ArgumentNullException(nameof(converter));
            // At least one of name, document or IdTributaria must be present, and at least one
            // source must be chosen.
            if (!terms.Name.IsPresent() && !terms.Document.IsPresent() && !terms.IdTributaria.IsPresent()) throw new ArgumentException(L("Ldi.Search.EmptySearchTerms.All"));
            if (terms.Sources == null || terms.Sources.Length == 0) throw new ArgumentException(L("Ldi.Search.EmptySearchTerms.Sources"));
            // In name-and-document mode a name is required, plus either a document or an
            // IdTributaria.
            if (terms.RequireNameAndDocument)
            {
                if (!terms.Name.IsPresent()) throw new ArgumentException($"{L("Ldi.Search.EmptySearchTerms.Required")}");
                if (!terms.Document.IsPresent() && !terms.IdTributaria.IsPresent()) throw new ArgumentException($"{L("Ldi.Search.EmptySearchTerms.Required")}");
            }

            _sourcesSearchService.PreparationDuration += PreparationDurationHandler;
            _sourcesSearchService.GatewayDuration += GatewayDurationHandler;
            _sourcesSearchService.ProcessDuration += ProcessDurationHandler;

            try
            {

                // The two passes run one after the other, each through SearchImplAsync, so each
                // pass may query both the general index and the client index.
                if (terms.RequireNameAndDocument)
                {
                    // Primero buscamos por nombre en las fuentes elegidas.
                    var (sourcesResult, clientSourcesResult) = await SearchImplAsync<TResult, TResultConverter>(new SourcesSearchTerms
                    {
                        Name = terms.Name,
                        Document = null,
                        IdTributaria = null,
                        FactorSimilitud = terms.FactorSimilitud,
                        FactorSimilitudInverso = terms.FactorSimilitudInverso,
                        RequireNameAndDocument = terms.RequireNameAndDocument,
                        Sources = terms.Sources
                    }, converter);

                    var result = MergeResults(sourcesResult, clientSourcesResult);

                    // Luego buscamos por documento en las fuentes elegidas

                    (sourcesResult, clientSourcesResult) = await SearchImplAsync<TResult, TResultConverter>(new SourcesSearchTerms
                    {
                        Name = null,
                        Document = terms.Document,
                        IdTributaria = terms.IdTributaria,
                        FactorSimilitud = terms.FactorSimilitud,
                        FactorSimilitudInverso = terms.FactorSimilitudInverso,
                        RequireNameAndDocument = terms.RequireNameAndDocument,
                        Sources = terms.Sources
                    }, converter);

                    var result2 = MergeResults(sourcesResult, clientSourcesResult);

                    // Despues combinamos el resultado sólo de aquellos que coinciden por nombre Y documento

                    var sw = new Stopwatch();
                    sw.Start();
                    var hits = new List<Hit>(1024);
                    // Name hits with neither document nor IdTributaria are kept, because they
                    // cannot contradict the terms. Name hits whose document or IdTributaria equals
                    // the searched value are kept and flagged as document matches, and name hits
                    // with a different document are dropped. The && clauses bind before ||, so a
                    // match on either identifier alone is enough.
                    foreach (var hit in result.Hits)
                    {
                        if (!hit.Documento.IsPresent() && !hit.IdTributaria.IsPresent()) { hits.Add(hit); continue; }
                        if (terms.Document.IsPresent() && terms.Document == hit.Documento || terms.IdTributaria.IsPresent() && terms.IdTributaria == hit.IdTributaria) { hit.IsDocumentMatch = true; hits.Add(hit); continue; }
                    }
                    // Document-pass hits are appended only if no kept hit has the same Id, and
                    // they are flagged as not document matches, mutating the Hit objects in place.
                    // Example: name hits A (document 123), B (document 999) and C (no document),
                    // plus document hits A and D, searched with document 123. The result is A
                    // flagged true, then C, then D flagged false; B is dropped and the second A is
                    // skipped.
                    foreach (var hit in result2.Hits) if (!hits.Any(x => x.Id == hit.Id)) { hit.IsDocumentMatch = false; hits.Add(hit); }

                    var merged = new TResult { IncludesOwnSources = terms.Sources.Any(x => x.Kind.Code == "OWN") };
                    // With no hits, count, scores and Hits keep their defaults, so
                    // ComputeSystemResult marks the result NoMatch.
                    if (hits.Any()) { merged.MatchCount = hits.Count; merged.MaxScore = hits.Max(x => x.Score); merged.MinScore = hits.Min(x => x.Score); merged.Hits = hits.ToArray(); merged.HasDocumentHits = hits.Any(x => x.IsDocumentMatch); }

                    ComputeSystemResult(merged);

                    sw.Stop();
                    // Only the combining step is timed here; the searches report their own timings
                    // through the forwarded inner events.
                    ProcessDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));
                    return merged;
                }

                else
                {
                    var (sourcesResult, clientSourcesResult) = await SearchImplAsync<TResult, TResultConverter>(terms, converter);
                    // Set before merging because MergeResults copies IncludesOwnSources from the
                    // general result into the new result.
                    sourcesResult.IncludesOwnSources = terms.Sources.Any(x => x.Kind.Code == "OWN");
                    var sw = new Stopwatch();
                    sw.Start();
                    var merged = MergeResults(sourcesResult, clientSourcesResult);
                    sw.Stop();
                    ProcessDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));
                    return merged;
                }
            }
            finally
            {
                _sourcesSearchService.ProcessDuration -= ProcessDurationHandler;
                _sourcesSearchService.GatewayDuration -= GatewayDurationHandler;
                _sourcesSearchService.PreparationDuration -= PreparationDurationHandler;
            }
        }

        /// <summary>
        /// Returns the general-index result and the client-index result as a pair. The general
        /// search runs only when some source is not "OWN"; otherwise a new empty TResult is used.
        /// The client search runs only when some source is "OWN"; otherwise its slot stays default,
        /// which MergeResults treats as absent when it is null. The two searches run in sequence,
        /// so a failure in the first one prevents the second.
        /// </summary>
        async Task<(TResult, TResult)> SearchImplAsync<TResult, TResultConverter>(SourcesSearchTerms terms, TResultConverter converter)
            where TResult : ISourcesSearchResult, new()
            where TResultConverter : JsonConverter<TResult>, ISourcesSearchResultConverter
        {
            TResult sourcesResult;
            if (terms.Sources.Any(x => x.Kind.Code != "OWN"))
            {
                try
                {
                    // Each index receives only its own share of the sources, and all other terms
                    // are copied unchanged.
                    sourcesResult = await _sourcesSearchService.SearchAsync(_indexName, new SourcesSearchTerms
                    {
                        Name = terms.Name,
                        Document = terms.Document,
                        IdTributaria = terms.IdTributaria,
                        FactorSimilitud = terms.FactorSimilitud,
                        FactorSimilitudInverso = terms.FactorSimilitudInverso,
                        RequireNameAndDocument = terms.RequireNameAndDocument,
                        Sources = terms.Sources.Where(x => x.Kind.Code != "OWN").ToArray()
                    }, converter);
                }
                catch (StatusCodeException ex)
                {
                    // When the error details report a missing index, a localized readable message
                    // is placed first in the details. The same exception is then rethrown with its
                    // stack trace intact, and other status errors pass through unchanged.
                    if (ex.Error is Error error && error.Details?.Any(x => "index_not_found_exception".Equals(x.Code, StringComparison.OrdinalIgnoreCase)) == true)
                    {
                        ex.Error.Details.Insert(0, new Error
                        {
                            Code = "UserReadableMessage",
                            Target = Target,
                            Message = L("Ldi.SearchEngine.PeltafenIndexNotFound")
                        });
                    }
                    throw;
                }
            }
            else
            {
                sourcesResult = new TResult();
            }

            TResult clientSourcesResult = default;
            if (terms.Sources.Any(x => x.Kind.Code == "OWN"))
            {
                try
                {
                    clientSourcesResult = await _sourcesSearchService.SearchAsync(_clientIndexName, new SourcesSearchTerms
                    {
                        Name = terms.Name,
                        Document = terms.Document,
                        IdTributaria = terms.IdTributaria,
                        FactorSimilitud = terms.FactorSimilitud,
                        FactorSimilitudInverso = terms.FactorSimilitudInverso,
                        RequireNameAndDocument = terms.RequireNameAndDocument,
                        Sources = terms.Sources.Where(x => x.Kind.Code == "OWN").ToArray()
                    }, converter);
                }
                catch (StatusCodeException ex)
                {
                    // Same handling as the general-index search, with a message about the client
                    // index instead.
                    if (ex.Error is Error error && error.Details?.Any(x => "index_not_found_exception".Equals(x.Code, StringComparison.OrdinalIgnoreCase)) == true)
                    {
                        ex.Error.Details.Insert(0, new Error
                        {
                            Code = "UserReadableMessage",
                            Target = Target,
                            Message = L("Ldi.SearchEngine.ClientIndexNotFound")
                        });
                    }
                    throw;
                }
            }

            return (sourcesResult, clientSourcesResult);
        }

        /// <summary>
        /// Searches only the general index and returns the inner result as is, with no merging and
        /// no SystemResult computed here. A document or an IdTributaria is required, and
        /// ExcludeSource must also be present.
        /// </summary>
        public async Task<TResult> SearchRelatedItemsAsync<TResult, TResultConverter>(SearchSourcesForRelatedItemsInput terms, TResultConverter resultConverter)
            where TResult : ISourcesSearchResult, new()
            where TResultConverter : JsonConverter<TResult>, ISourcesSearchResultConverter
        {
            if (terms == null) throw new ArgumentNullException(nameof(terms));
            if (resultConverter == null) throw new ArgumentNullException(nameof(resultConverter));
            if ((!terms.SearchedDocument.IsPresent() && !terms.SearchedIdTributaria.IsPresent()) || !terms.ExcludeSource.IsPresent()) throw new ArgumentException(L("Ldi.Search.EmptySearchTerms.All"));

            _sourcesSearchService.PreparationDuration += PreparationDurationHandler;
            _sourcesSearchService.GatewayDuration += GatewayDurationHandler;
            _sourcesSearchService.ProcessDuration += ProcessDurationHandler;
            try
            {
                return await _sourcesSearchService.SearchRelatedItemsAsync(_indexName, terms, resultConverter);
            }
            finally
            {
                _sourcesSearchService.ProcessDuration -= ProcessDurationHandler;
                _sourcesSearchService.GatewayDuration -= GatewayDurationHandler;
                _sourcesSearchService.PreparationDuration -= PreparationDurationHandler;
            }
        }
    }
}
