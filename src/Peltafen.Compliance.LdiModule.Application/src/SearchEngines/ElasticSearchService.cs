/*
 * Runs the module's Elasticsearch queries through one low-level client: screening searches by
 * name, document or tax id over a main index and a client index, plus lookups by novelty date,
 * group id and two fixed igj indexes. Each public method builds its query body as nested anonymous
 * objects, logs it, posts it, checks the response with ThrowIfElasticResponseIsNotSuccess, and
 * deserializes the raw string body with a Json.NET converter. Timing for preparation, transport
 * and processing is published through three events. Search divides the requested sources by
 * Kind.Code between the two indexes in SearchElastic, then combines the results in MergeResults or
 * by its own name-and-identifier filtering. Transport failures, engine errors and unparsable
 * bodies all surface as StatusCodeException with status 502.
 */
using Abp.Localization;
using Castle.Core.Logging;
using Elasticsearch.Net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.Errors;
using Error = Peltafen.Compliance.Errors.Error;
using Peltafen.Compliance.LdiModule.Api;
using Peltafen.Compliance.LdiModule.Search;
using Peltafen.Compliance.SettingsModels;

namespace Peltafen.Compliance.LdiModule.SearchEngines
{
    /// <summary>
    /// Every field is readonly and assigned in the constructor, so calls share only the client, the
    /// two index names and whatever handlers are attached to the events; no state is carried from
    /// one search to the next.
    /// </summary>
    internal class ElasticSearchService
    {
        #region Constants

        /// <summary>
        /// Set as the Target of every Error built in this class, including nested detail errors, so
        /// an error report identifies this service as its origin.
        /// </summary>
        private const string Target = "SourcesSearchService2";
        /// <summary>
        /// Fixed index used by the three autoridad lookups; the index names given to the
        /// constructor never apply to them.
        /// </summary>
        private const string IndexIgjAutoridades = "igj_autoridades";
        /// <summary>
        /// Fixed index used only by GetSociedadesPorNumeroCorrelativo; like the autoridad index, it
        /// cannot be changed through the constructor.
        /// </summary>
        private const string SourceIgjEntidades = "igj_entidades";

        #endregion

        #region Fields

        /// <summary>
        /// Used only for Debug-level logging of request bodies and, in SearchElastic, of response
        /// bodies.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Source of every user-facing message, read through L with the "Ldi" source name.
        /// </summary>
        private readonly ILocalizationManager _localizationManager;
        /// <summary>
        /// Main index: the fallback for GetFechaNovedadAsync, the index for SearchRelatedItems and
        /// GetMoreInformationHistoryAsync, and the target of Search for every source whose
        /// Kind.Code is not "OWN".
        /// </summary>
        private readonly string _indexName;
        /// <summary>
        /// Index that Search queries only for sources whose Kind.Code is "OWN"; results from it are
        /// merged after the main index results.
        /// </summary>
        private readonly string _clientIndexName;
        /// <summary>
        /// One client for all calls. It is configured not to throw on failed requests, so every
        /// caller must inspect the returned StringResponse, which is what
        /// ThrowIfElasticResponseIsNotSuccess does.
        /// </summary>
        private readonly ElasticLowLevelClient _elasticClient;

        #endregion

        #region Constructors

        public ElasticSearchService(ILogger logger, ILocalizationManager localizationManager, ExternalServiceEndpoint settings, string indexName, string clientIndexName)
        {
            // Every argument is checked before any field is assigned or the client is built, so a
            // bad argument never leaves a half-built instance. Index names must contain
            // non-whitespace text because they are sent as URL path segments.
            if (settings == null) { throw new ArgumentNullException(nameof(settings)); }
            if (string.IsNullOrWhiteSpace(indexName)) { throw new ArgumentException($"'{nameof(indexName)}' cannot be null or whitespace.", nameof(indexName)); }
            if (string.IsNullOrWhiteSpace(clientIndexName)) { throw new ArgumentException($"'{nameof(clientIndexName)}' cannot be null or whitespace.", nameof(clientIndexName)); }

            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _localizationManager = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            _indexName = indexName;
            _clientIndexName = clientIndexName;

            // new Uri rejects a null or malformed BaseUri with an exception, so a bad endpoint
            // setting fails here at construction rather than on the first search.
            var connection = new ConnectionConfiguration(new Uri(settings.BaseUri));

            // Credentials are attached only when both parts are present; with only a user name or
            // only a password, requests go out with no basic authentication at all.
            if (settings.UserName.IsPresent() && settings.Password.IsPresent())
            {
                connection.BasicAuthentication(settings.UserName, settings.Password);
            }

            if (settings.KeepAliveTcpConnection)
            {
                // Keep-alive probing starts after one second idle and repeats every two seconds,
                // following the argument order of EnableTcpKeepAlive.
                connection.EnableTcpKeepAlive(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2));
            }

            // Failed HTTP calls and engine errors are returned inside the response instead of
            // thrown; that is why each search is followed by an explicit success check.
            connection.ThrowExceptions(false);

            _elasticClient = new ElasticLowLevelClient(connection);
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised with the milliseconds spent building and logging a query body, before the request
        /// is sent.
        /// </summary>
        public event StopwatchEventHandler PreparationDuration;
        /// <summary>
        /// Raised with the milliseconds of the request round trip; depending on the method, the
        /// success check may or may not be included in this figure.
        /// </summary>
        public event StopwatchEventHandler GatewayDuration;
        /// <summary>
        /// Raised with the milliseconds spent deserializing or combining results. One call to
        /// Search can raise it up to three times in its default mode: once per index queried and
        /// once for the merge.
        /// </summary>
        public event StopwatchEventHandler ProcessDuration;

        #endregion        

        #region Methods

        /// <summary>
        /// Returns the single newest entry of the current year by fechanovedad. An empty or
        /// whitespace indexName falls back to the constructor's main index. All work runs
        /// synchronously, so the returned Task is already completed and any exception is thrown
        /// directly to the caller instead of being stored in the task.
        /// </summary>
        public Task<GetFechaNovedadResponse> GetFechaNovedadAsync(string indexName = "")
        {
            if (string.IsNullOrWhiteSpace(indexName))
            {
                indexName = _indexName;
            }

            // Passed to the StatusCodeException thrown by the catch below so the error names this
            // method.
            string targetMethod = $"{GetType().FullName}.GetFechaNovedadAsync";
            Stopwatch sw = Stopwatch.StartNew();

            // Both must clauses have to hold: fechanovedad matches the current year's text and the
            // field exists. The sort script splits fechanovedad on '/', joins the three parts in
            // reverse order into one number and sorts descending; e.g. parts "x", "y", "z" become
            // the long parsed from "zyx". size 1 then keeps only the highest.
            var searchBody = new
            {
                size = 1,
				query = new
				{
					@bool = new
					{
                        must = new object[]
                        {
                            new
                            {
                                // The year is sent as plain text from DateTime.Today.Year; whether
                                // a stored value matches it depends on how the index analyzes
                                // fechanovedad.
                                match = new
                                {
                                    fechanovedad = new
                                    {
                                        query = $"{DateTime.Today.Year}"
                                    }
                                }
                            },
                            new
                            {
                                exists = new
                                {
                                    field = "fechanovedad"
                                }
                            }
                        }
                    }
				},
                sort = new { _script = new { type = "number", script = new { lang = "painless", source = "def split_date = params['_source'].fechanovedad.splitOnToken('/');return Long.parseLong(split_date[2] + split_date[1] + split_date[0]);" }, order = "desc" } }
            };

            // The logged path uses the resolved indexName, so it shows the fallback index when the
            // argument was empty.
            _logger.Debug($"SearchBody -> GET {indexName}/_search  "
                + JsonConvert.SerializeObject(searchBody, Formatting.None));

            // Stopping here makes PreparationDuration cover only body construction and the debug
            // log.
            sw.Stop();
            PreparationDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));

            // Declared outside the try so the catch can attach the raw body; it is null if the
            // exception happens before the response is assigned.
            StringResponse response = null;

            try
            {
                sw = Stopwatch.StartNew();
                // Gateway timing wraps only this call; the event is raised before the success
                // check, so even a failed response reports its round-trip time.
                response = _elasticClient.Search<StringResponse>(indexName, PostData.Serializable(searchBody));
                sw.Stop();
                GatewayDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));

                // An unsuccessful response throws a StatusCodeException here; the catch below
                // handles only JsonException, so that exception reaches the caller unchanged.
                ThrowIfElasticResponseIsNotSuccess(response, nameof(GetFechaNovedadAsync));

                sw = Stopwatch.StartNew();
                // FechaNovedadResultConverter maps the raw search response to
                // GetFechaNovedadResponse; what it yields when there are no hits is decided inside
                // the converter.
                var result = JsonConvert.DeserializeObject<GetFechaNovedadResponse>(response.Body, new FechaNovedadResultConverter());
                sw.Stop();
                ProcessDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));

                return Task.FromResult(result);
            }
            catch (JsonException jex)
            {
                // An unparsable body is reported as 502 with two details: the parser's own message
                // and the full response body, so the payload that failed is visible in the error.
                // The other methods wrap JsonException with this same shape.
                throw new StatusCodeException(new Error
                {
                    Code = "InvalidSearchEngineResponse",
                    Target = Target,
                    Message = L("Ldi.SearchEngine.InvalidResponse"),
                    Details = new ErrorCollection
                    {
                        new Error
                        {
                            Code = nameof(JsonException),
                            Target = Target,
                            Message = jex.Message
                        },
                        new Error
                        {
                            Code = "SearchEngineResponseBody",
                            Target = Target,
                            Message = response?.Body
                        }
                    }
                }, 502, targetMethod);
            }
        }

        /// <summary>
        /// Obtiene y parsea los resultados de una busqueda en el motor del buscador de los registros que coincidan con el documento y/o el identificador tributario reportados, excluyendo la fuente indicada.
        /// </summary>
        /// <typeparam name="T">El tipo que se estará consultando (normalmente es <see cref="List{MoreInformationHistoryDto}"/>)</typeparam>
        /// <param name="terms">El modelo que contiene los parametros a utilizar en la busqueda</param>
        /// <param name="converter">El parseador de la respuesta del motor del buscador</param>
        /// <returns>Una instancia del tipo que se consulto con el resultado de la busqueda realizada</returns>
        /// <exception cref="ArgumentNullException">Cuando uno de los parametros es nulo</exception>
        /// <exception cref="ArgumentException">Cuando Documento e ID Tributario son vacios a la vez, o no se reporta la fuente a excluir</exception>
        public T SearchRelatedItems<T>(SearchSourcesForRelatedItemsInput terms, JsonConverter<T> converter)
        {
            // Null checks come first because the term checks below dereference terms.
            if (terms == null) { throw new ArgumentNullException(nameof(terms)); }
            if (converter == null) { throw new ArgumentNullException(nameof(converter)); }

            // At least one of document or tax id must be present, and ExcludeSource is required in
            // every case; e.g. terms with only ExcludeSource set, or with a document but no
            // ExcludeSource, both throw.
            if ((!terms.SearchedDocument.IsPresent() && !terms.SearchedIdTributaria.IsPresent()) || !terms.ExcludeSource.IsPresent())
            {
                // Ni Documento ni IdTributario fueron reportados, o falta la fuente a excluir
                throw new ArgumentException(L("Ldi.Search.EmptySearchTerms.All"));
            }

            string targetMethod = $"{GetType().FullName}.SearchRelatedItems";
            Stopwatch sw = Stopwatch.StartNew();

            object[] filter = null;
            // The filter follows which identifiers are present: both give two match clauses that
            // must each hold, otherwise one clause for the one present. The final else relies on
            // the guard above, which ensures the tax id is present whenever the document is not.
            if (terms.SearchedDocument.IsPresent() && terms.SearchedIdTributaria.IsPresent())
            {
                filter = new object[]
                {
                    new
                    {
                        match = new
                        {
                            number = terms.SearchedDocument
                        }
                    },
                    new
                    {
                        match = new
                        {
                            idTributaria = terms.SearchedIdTributaria
                        }
                    }
                };
            }
            else if (terms.SearchedDocument.IsPresent())
            {
                filter = new object[]
                {
                    new
                    {
                        match = new
                        {
                            number = terms.SearchedDocument
                        }
                    }
                };
            }
            else
            {
                filter = new object[]
                {
                    new
                    {
                        match = new
                        {
                            idTributaria = terms.SearchedIdTributaria
                        }
                    }
                };
            }

            // Clauses under filter restrict hits without adding to the score. must_not removes
            // documents whose tipo matches "NOT" and documents from the excluded source. size 5
            // caps the number of hits returned.
            var searchBody = new
            {
                size = 5,
                query = new
                {
                    @bool = new
                    {
                        filter,
                        must_not = new object[]
                        {
                            new
                            {
                                match = new
                                {
                                    tipo = "NOT"
                                }
                            },
                            new
                            {
                                match = new
                                {
                                    source = terms.ExcludeSource
                                }
                            }
                        }
                    }
                }
            };

            // Unlike GetFechaNovedadAsync, this method always queries the constructor's main
            // index.
            _logger.Debug($"SearchBody -> GET {_indexName}/_search  "
                + JsonConvert.SerializeObject(searchBody, Formatting.None));

            sw.Stop();
            PreparationDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));

            StringResponse response = null;

            try
            {
                // The same stopwatch is zeroed and restarted for each phase, so each event reports
                // only its own phase.
                sw.Reset();
                sw.Restart();
                response = _elasticClient.Search<StringResponse>(_indexName, PostData.Serializable(searchBody));
                // Here the success check runs before the stopwatch stops, so a failed response
                // throws before GatewayDuration is raised and no gateway time is reported for it.
                ThrowIfElasticResponseIsNotSuccess(response, nameof(SearchRelatedItems));
                sw.Stop();
                GatewayDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));

                sw.Reset();
                sw.Restart();
                // The caller's converter decides how hits map to T; a JsonException it raises is
                // wrapped below in the 502 error with the raw body.
                var result = JsonConvert.DeserializeObject<T>(response.Body, converter);
                sw.Stop();
                ProcessDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));

                return result;
            }
            catch (JsonException jex)
            {
                throw new StatusCodeException(new Error
                {
                    Code = "InvalidSearchEngineResponse",
                    Target = Target,
                    Message = L("Ldi.SearchEngine.InvalidResponse"),
                    Details = new ErrorCollection
                    {
                        new Error
                        {
                            Code = nameof(JsonException),
                            Target = Target,
                            Message = jex.Message
                        },
                        new Error
                        {
                            Code = "SearchEngineResponseBody",
                            Target = Target,
                            Message = response?.Body
                        }
                    }
                }, 502, targetMethod);
            }
        }

        /// <summary>
        /// Returns up to 20 entries sharing one group id, newest first by the same fechanovedad
        /// sort script as GetFechaNovedadAsync. groupId is not validated. The work is synchronous,
        /// so the Task is already completed and exceptions are thrown directly.
        /// </summary>
        public Task<List<MoreInformationHistoryDto>> GetMoreInformationHistoryAsync(string groupId)
        {
            string targetMethod = $"{GetType().FullName}.GetMoreInformationHistoryAsync";
            Stopwatch sw = Stopwatch.StartNew();

            var searchBody = new
            {
                size = 20,
                query = new
                {
                    @bool = new
                    {
                        must = new object[]
                        {
                            new
                            {
                                // A term clause compares the value exactly, without running it
                                // through an analyzer, so groupid must match the stored token as
                                // written.
                                term = new
                                {
                                    groupid = groupId
                                }
                            }
                        }
                    }
                },
                sort = new { _script = new { type = "number", script = new { lang = "painless", source = "def split_date = params['_source'].fechanovedad.splitOnToken('/');return Long.parseLong(split_date[2] + split_date[1] + split_date[0]);" }, order = "desc" } }
            };

            _logger.Debug($"SearchBody -> GET {_indexName}/_search  "
                + JsonConvert.SerializeObject(searchBody, Formatting.None));

            sw.Stop();
            PreparationDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));

            StringResponse response = null;

            try
            {
                sw = Stopwatch.StartNew();
                response = _elasticClient.Search<StringResponse>(_indexName, PostData.Serializable(searchBody));
                sw.Stop();
                GatewayDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));

                // Here GatewayDuration is raised before the check, so failed responses still
                // report their round-trip time.
                ThrowIfElasticResponseIsNotSuccess(response, nameof(GetMoreInformationHistoryAsync));

                sw = Stopwatch.StartNew();
                // MoreInformationHistoryListConverter turns the search hits into the list; its
                // behaviour on zero hits is decided by the converter.
                var result = JsonConvert.DeserializeObject<List<MoreInformationHistoryDto>>(response.Body, new MoreInformationHistoryListConverter());
                sw.Stop();
                ProcessDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));

                return Task.FromResult(result);
            }
            catch (JsonException jex)
            {
                throw new StatusCodeException(new Error
                {
                    Code = "InvalidSearchEngineResponse",
                    Target = Target,
                    Message = L("Ldi.SearchEngine.InvalidResponse"),
                    Details = new ErrorCollection
                    {
                        new Error
                        {
                            Code = nameof(JsonException),
                            Target = Target,
                            Message = jex.Message
                        },
                        new Error
                        {
                            Code = "SearchEngineResponseBody",
                            Target = Target,
                            Message = response?.Body
                        }
                    }
                }, 502, targetMethod);
            }
        }

        /// <summary>
        /// Builds the expression script that replaces the query score in name searches. With s =
        /// _score / searchedwords, a value of exactly 101 passes through; otherwise the result is s
        /// - s * abs(min(2, searchedwords / doc['nombre.length'].value + 1) - 2) * weight.
        /// Expression scripts compute in doubles. Example: 2 searched words, doc value 4, _score
        /// 180, FactorSimilitudInverso 20: s = 90, 2 / 4 + 1 = 1.5, abs(1.5 - 2) = 0.5, penalty 90
        /// * 0.5 * 0.2 = 9, result 81. When searchedwords is at least the doc value, min caps at 2
        /// and no penalty applies.
        /// </summary>
        private static object BuildScriptScore(int searchedWords, int wordCountWeight)
            => new
            {
                script = new
                {
                    @params = new
                    {
                        searchedwords = searchedWords,
                        wordcountweight = ComputeWordCountWeight(wordCountWeight)
                    },
                    lang = "expression",
                    source = "((_score / searchedwords) == 101) ? (_score / searchedwords) : (_score / searchedwords) - (((_score / searchedwords) * abs(min(2, (searchedwords / doc['nombre.length'].value) + 1) - 2)) * wordcountweight)"
                }
            };

        /// <summary>
        /// Chooses the query shape: no name with a document or tax id gives the identifier filter,
        /// a name alone gives name scoring, and every other case, meaning a name with an
        /// identifier, uses the combined builder. Search's argument checks ensure at least one term
        /// is present before a body is built.
        /// </summary>
        private static object BuildSearchBody(SourcesSearchTerms terms)
        {
            bool isBusquedaPorDocumentoOIdTributaria = IsBusquedaPorDocumentoOIdTributaria(terms);
            bool isBusquedaPorNombre = IsBusquedaPorNombre(terms);
            if (isBusquedaPorDocumentoOIdTributaria) { return BuildSearchBodyByDocumentoAndIdTributaria(terms); }
            if (isBusquedaPorNombre) { return BuildSearchBodyByNombre(terms); }
            return BuildSearchBodyByNombreAndDocumento(terms);
        }

        /// <summary>
        /// Identifier-only query with no size, so the engine's default hit count applies. Document
        /// and tax id sit under filter, restricting hits without scoring them; the source match
        /// sits under must, so it is required and is the only clause that scores.
        /// </summary>
        private static object BuildSearchBodyByDocumentoAndIdTributaria(SourcesSearchTerms request)
        {
            // Search rejects empty source lists, so on its path include is always built here.
            bool hasSources = request.Sources != null && request.Sources.Length > 0;
            object[] include = null;

            if (hasSources)
            {
                include = new object[]
                {
                    new
                    {
                        // All source names are joined with spaces into one match query; e.g.
                        // sources named "A" and "B" give the query "A B", and with match's default
                        // OR behaviour a hit needs only one of those terms.
                        match = new
                        {
                            source = new
                            {
                                query = string.Join(" ", request.Sources.Select(x => x.Name))
                            }
                        }
                    }
                };
            }

            // With both identifiers each must match; the two branches below cover a document alone
            // and a tax id alone.
            if (request.Document.IsPresent() && request.IdTributaria.IsPresent())
            {
                return new
                {
                    query = new
                    {
                        @bool = new
                        {
                            //Usado para filtrar la busqueda por documento,
                            //unicamente coloca los resultados que coincidan
                            //con el documento reportado.
                            filter = new object[]
                            {
                                new
                                {
                                    // analyzer "standard" is applied to the query text here,
                                    // overriding whatever search analyzer the field mapping
                                    // defines.
                                    match = new
                                    {
                                        number = new
                                        {
                                            query = request.Document,
                                            analyzer = "standard"
                                        }
                                    }
                                },
                                new
                                {
                                    match = new
                                    {
                                        idTributaria = new
                                        {
                                            query = request.IdTributaria,
                                            analyzer = "standard"
                                        }
                                    }
                                }
                            },
                            must = include,
                            boost = 1
                        }
                    }
                };
            }

            if (request.Document.IsPresent())
            {
                return new
                {
                    query = new
                    {
                        @bool = new
                        {
                            //Usado para filtrar la busqueda por documento,
                            //unicamente coloca los resultados que coincidan
                            //con el documento reportado.
                            filter = new object[]
                            {
                                new
                                {
                                    match = new
                                    {
                                        number = new
                                        {
                                            query = request.Document,
                                            analyzer = "standard"
                                        }
                                    }
                                }
                            },
                            must = include,
                            boost = 1
                        }
                    }
                };
            }

            // Reached when only the tax id is present, since the caller guarantees at least one
            // identifier.
            return new
            {
                query = new
                {
                    @bool = new
                    {
                        //Usado para filtrar la busqueda por identificador tributario,
                        //unicamente coloca los resultados que coincidan
                        //con el ID tributario reportado.
                        filter = new object[]
                        {
                            new
                            {
                                match = new
                                {
                                    idTributaria = new
                                    {
                                        query = request.IdTributaria,
                                        analyzer = "standard"
                                    }
                                }
                            }
                        },
                        must = include,
                        boost = 1
                    }
                }
            };
        }

        /// <summary>
        /// Name-only search. The name is split on space, comma and dot, and each piece becomes one
        /// fuzzy and phonetic block. Consecutive separators yield no empty pieces, so only real
        /// words count toward searchedwords in the score script.
        /// </summary>
        private static object BuildSearchBodyByNombre(SourcesSearchTerms request)
        {
            // Consecutive separators produce no empty entries; e.g. "ANA, MARIA." yields two
            // words, so searchedwords in the script is 2.
            string[] sourceNames = request.Name.Split(new[] { ' ', ',', '.' }, StringSplitOptions.RemoveEmptyEntries);
            object[] bloques = new object[sourceNames.Length];
            bool hasSources = request.Sources != null && request.Sources.Length > 0;

            //Por cada sourceName generar un bloque DisMax
            for (int i = 0; i < sourceNames.Length; i++)
            {
                //Generar DisMax
                bloques[i] = CreateBloqueDisMax(sourceNames[i]);
            }

            // Search always passes sources, so in its flow this branch is the one taken; the
            // branch without sources applies the script to every hit instead.
            if (hasSources)
            {                
                // boost_mode "replace" makes the script result the final score, with the dis_max
                // score reaching the script only as _score. tie_breaker 1 adds all word block
                // scores together, each block contributing its best variant, so the per-word
                // average is at most 100. min_score then drops hits scoring below FactorSimilitud;
                // at most 1000 are returned.
                return new
                {
                    min_score = request.FactorSimilitud,
                    size = 1000,
                    query = new
                    {
                        function_score = new
                        {
                            query = new
                            {
                                dis_max = new
                                {
                                    queries = bloques,
                                    tie_breaker = 1
                                }
                            },
                            boost_mode = "replace",
                            functions = new object[]
                            {
                                new
                                {
                                    // The script only scores hits whose source matches one of the
                                    // requested source names joined with spaces.
                                    filter = new
                                    {
                                        match = new
                                        {
                                            source = new
                                            {
                                                query = string.Join(" ", request.Sources.Select(x => x.Name))
                                            }
                                        }
                                    },
                                    script_score = BuildScriptScore(sourceNames.Length, request.FactorSimilitudInverso)
                                }
                            }
                        }
                    }
                };
            }

            // Same query as above, but the script score applies to every hit with no source
            // restriction.
            return new
            {
                min_score = request.FactorSimilitud,
                size = 1000,
                query = new
                {
                    function_score = new
                    {
                        query = new
                        {
                            dis_max = new
                            {
                                queries = bloques,
                                tie_breaker = 1
                            }
                        },
                        boost_mode = "replace",
                        script_score = BuildScriptScore(sourceNames.Length, request.FactorSimilitudInverso)
                    }
                }
            };
        }

        /// <summary>
        /// Used when a name comes with a document or tax id. The identifier clauses and the name
        /// dis_max are alternatives under one top-level dis_max with tie_breaker 1, so their scores
        /// add and no single clause is mandatory: a hit matching only by name still qualifies if
        /// its final score reaches min_score.
        /// </summary>
        private static object BuildSearchBodyByNombreAndDocumento(SourcesSearchTerms request)
        {
            string[] sourceNames = request.Name.Split(new[] { ' ', ',', '.' }, StringSplitOptions.RemoveEmptyEntries);
            object[] bloques = new object[sourceNames.Length];
            bool hasSources = request.Sources != null && request.Sources.Length > 0;
            // Boost of 101 per searched word, so after the script divides by searchedwords an
            // identifier clause alone normalizes to exactly 101, the value BuildScriptScore
            // returns unpenalized, and one point above a perfect word's 100. E.g. 3 words give
            // 303, and 303 / 3 = 101.
            int wordsWeight = 101 * sourceNames.Length;
            var mustQuery = new List<object>();

            // Each identifier adds its own constant_score clause only when it has non-whitespace
            // text; when both are present and both match, their boosts add under tie_breaker 1.
            if (!string.IsNullOrWhiteSpace(request.Document))
            {
                mustQuery.Add(new
                {
                    constant_score = new
                    {
                        filter = new
                        {
                            match = new
                            {
                                number = new
                                {
                                    query = request.Document,
                                    analyzer = "standard"
                                }
                            }
                        },
                        boost = wordsWeight
                    }
                });
            }

            if (!string.IsNullOrWhiteSpace(request.IdTributaria))
            {
                mustQuery.Add(new
                {
                    constant_score = new
                    {
                        filter = new
                        {
                            match = new
                            {
                                idTributaria = new
                                {
                                    query = request.IdTributaria,
                                    analyzer = "standard"
                                }
                            }
                        },
                        boost = wordsWeight
                    }
                });
            }

            //Por cada sourceName generar un bloque DisMax
            for (int i = 0; i < sourceNames.Length; i++)
            {
                // These blocks set tie_breaker 0, so each word still contributes only its best
                // variant before the outer dis_max sums the words.
                bloques[i] = CreateBloqueDisMaxWithTieBreaker(sourceNames[i]);
            }

            // The name words form one clause of the collected list; with an empty word list this
            // dis_max has no queries.
            mustQuery.Add(new
            {
                dis_max = new
                {
                    queries = bloques,
                    tie_breaker = 1
                }
            });

            // The two returns differ only in whether the script is limited to hits from the
            // requested sources.
            if (hasSources)
            {
                return new
                {
                    min_score = request.FactorSimilitud,
                    size = 1000,
                    query = new
                    {
                        function_score = new
                        {
                            query = new
                            {
                                dis_max = new
                                {
                                    queries = mustQuery.ToArray(),
                                    tie_breaker = 1
                                }
                            },
                            boost_mode = "replace",
                            functions = new object[]
                            {
                                new
                                {
                                    filter = new
                                    {
                                        match = new
                                        {
                                            source = new
                                            {
                                                query = string.Join(" ", request.Sources.Select(x => x.Name))
                                            }
                                        }
                                    },
                                    script_score = BuildScriptScore(sourceNames.Length, request.FactorSimilitudInverso)
                                }
                            }
                        }
                    }
                };
            }

            return new
            {
                min_score = request.FactorSimilitud,
                size = 1000,
                query = new
                {
                    function_score = new
                    {
                        query = new
                        {
                            dis_max = new
                            {
                                queries = mustQuery.ToArray(),
                                tie_breaker = 1
                            }
                        },
                        boost_mode = "replace",
                        script_score = BuildScriptScore(sourceNames.Length, request.FactorSimilitudInverso)
                    }
                }
            };
        }       

        /// <summary>
        /// ORs a flag into SystemResult instead of assigning it, so flags already set, such as
        /// those copied from sourcesResult in MergeResults, are kept. Any hit adds FoundDocument
        /// when HasDocumentHits is true, otherwise FoundName; null or empty Hits adds NoMatch.
        /// </summary>
        private static void ComputeSystemResult(ISourcesSearchResult result)
        {
            if (result.Hits?.Length > 0)
            {
                result.SystemResult |= result.HasDocumentHits ? MatchResult.FoundDocument : MatchResult.FoundName;
            }
            else
            {
                result.SystemResult |= MatchResult.NoMatch;
            }
        }

        /// <summary>
        /// Converts a percentage to a fraction for the script's wordcountweight: 25 gives 0.25, and
        /// 0 turns the word-count penalty off entirely.
        /// </summary>
        private static decimal ComputeWordCountWeight(int factorSimilitudInverso)
        {
            return Convert.ToDecimal(factorSimilitudInverso) / 100M;
        }

        /// <summary>
        /// One word becomes four constant-scored alternatives whose score is their boost: exact
        /// 100, one edit 90, two edits 85, phonetic 50. dis_max without a tie_breaker keeps only
        /// the best, so an exact match, which also satisfies both fuzzy clauses, scores 100 rather
        /// than a sum, and a word one letter off scores 90.
        /// </summary>
        private static object CreateBloqueDisMax(string term)
        {
            return new
            {
                //DisMax se usa para retornar unicamente el mejor
                //resultado entre las diferentes busquedas reportadas.
                //Tambien se puede configurar un "tie_breaker" que
                //es un peso adicional que se le agrega a los resultados
                //de las busquedas que no son las de mejor coincidencia.
                dis_max = new
                {
                    queries = new object[]
                    {
                        //Búsqueda exacta
                        new
                        {
                            // constant_score ignores term frequency and field length, so every hit
                            // of a variant gets the same value regardless of the document.
                            constant_score = new
                            {
                                filter = new
                                {
                                    match = new
                                    {
                                        nombre = new
                                        {
                                            query = term,
                                            analyzer = "standard"
                                        }
                                    }
                                },
                                boost = 100
                            }
                        },
                        //Soundex. Búsqueda fonética
                        new
                        {
                            constant_score = new
                            {
                                filter = new
                                {
                                    match = new
                                    {
                                        nombre = new
                                        {
                                            query = term,
                                            analyzer = "soundexanalyzer"
                                        }
                                    }
                                },
                                boost = 50
                            }
                        },
                        //Búsqueda con uno de error
                        new
                        {
                            constant_score = new
                            {
                                filter = new
                                {
                                    match = new
                                    {
                                        nombre = new
                                        {
                                            query = term,
                                            fuzziness = 1,
                                            analyzer = "standard"
                                        }
                                    }
                                },
                                boost = 90
                            }
                        },
                        //Búsqueda con dos errores
                        new
                        {
                            constant_score = new
                            {
                                filter = new
                                {
                                    match = new
                                    {
                                        nombre = new
                                        {
                                            query = term,
                                            fuzziness = 2,
                                            analyzer = "standard"
                                        }
                                    }
                                },
                                boost = 85
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Same four alternatives and boosts as CreateBloqueDisMax, with tie_breaker 0 written out;
        /// zero is also dis_max's default, so both builders score a word the same way.
        /// </summary>
        private static object CreateBloqueDisMaxWithTieBreaker(string term)
        {
            return new
            {
                dis_max = new
                {
                    queries = new object[]
                    {
                        //Búsqueda exacta
                        new
                        {
                            constant_score = new
                            {
                                filter = new
                                {
                                    match = new
                                    {
                                        nombre = new
                                        {
                                            query = term,
                                            analyzer = "standard"
                                        }
                                    }
                                },
                                boost = 100
                            }
                        },
                        //Soundex. Búsqueda fonética
                        new
                        {
                            constant_score = new
                            {
                                filter = new
                                {
                                    match = new
                                    {
                                        nombre = new
                                        {
                                            query = term,
                                            analyzer = "soundexanalyzer"
                                        }
                                    }
                                },
                                boost = 50
                            }
                        },
                        //Búsqueda con uno de error
                        new
                        {
                            constant_score = new
                            {
                                filter = new
                                {
                                    match = new
                                    {
                                        nombre = new
                                        {
                                            query = term,
                                            fuzziness = 1,
                                            analyzer = "standard"
                                        }
                                    }
                                },
                                boost = 90
                            }
                        },
                        //Búsqueda con dos errores
                        new
                        {
                            constant_score = new
                            {
                                filter = new
                                {
                                    match = new
                                    {
                                        nombre = new
                                        {
                                            query = term,
                                            fuzziness = 2,
                                            analyzer = "standard"
                                        }
                                    }
                                },
                                boost = 85
                            }
                        }
                    },
                    tie_breaker = 0
                }
            };
        }

        /// <summary>
        /// True only when the name is absent and a document or tax id is present; BuildSearchBody
        /// tests it before the name-only case.
        /// </summary>
        private static bool IsBusquedaPorDocumentoOIdTributaria(SourcesSearchTerms request)
        {
            return !request.Name.IsPresent() && (request.Document.IsPresent() || request.IdTributaria.IsPresent());
        }

        /// <summary>
        /// True only for a name with neither identifier; a name plus any identifier falls through
        /// to the combined query.
        /// </summary>
        private static bool IsBusquedaPorNombre(SourcesSearchTerms request)
        {
            return !request.Document.IsPresent() && !request.IdTributaria.IsPresent() && request.Name.IsPresent();
        }

        /// <summary>
        /// With a client result, builds a new TResult from the main result's counters, widens the
        /// score range, adds the counts, concatenates hits with main hits first, then recomputes
        /// HasDocumentHits and SystemResult. Without one, the main result object itself is returned
        /// after ComputeSystemResult. Hits are appended, not deduplicated.
        /// </summary>
        private static TResult MergeResults<TResult>(TResult sourcesResult, TResult clientSourcesResult)
            where TResult : ISourcesSearchResult, new()
        {
            // A null client result means no OWN sources were searched, as returned by
            // SearchElastic.
            if (clientSourcesResult != null)
            {
                TResult searchResult = new()
                {
                    MatchCount = sourcesResult.MatchCount,
                    MaxScore = sourcesResult.MaxScore,
                    MinScore = sourcesResult.MinScore,
                    SystemResult = sourcesResult.SystemResult,
                    IncludesOwnSources = sourcesResult.IncludesOwnSources
                };

                #region Merge

                // Takes the larger maximum; e.g. main 80 and client 95 give 95.
                if (clientSourcesResult.MaxScore > searchResult.MaxScore)
                {
                    searchResult.MaxScore = clientSourcesResult.MaxScore;
                }

                // Takes the smaller minimum of the two results.
                if (clientSourcesResult.MinScore < searchResult.MinScore)
                {
                    searchResult.MinScore = clientSourcesResult.MinScore;
                }

                // MatchCount becomes the plain sum of both counts, so a record present in both
                // results is counted twice.
                searchResult.MatchCount += clientSourcesResult.MatchCount;

                // 1024 is only the initial capacity; the list grows past it as needed.
                var mergedHits = new List<Hit>(1024);

                // Either side may have null Hits; the null-conditional test skips it instead of
                // throwing.
                if (sourcesResult.Hits?.Length > 0)
                {
                    mergedHits.AddRange(sourcesResult.Hits);
                }

                if (clientSourcesResult.Hits?.Length > 0)
                {
                    mergedHits.AddRange(clientSourcesResult.Hits);
                }

                searchResult.Hits = mergedHits.ToArray();
                // Recomputed from the merged hits rather than copied, so a document match from
                // either index is reflected.
                searchResult.HasDocumentHits = searchResult.Hits.Any(x => x.IsDocumentMatch);

                ComputeSystemResult(searchResult);

                #endregion

                return searchResult;
            }

            // The main result is returned as is, carrying whatever IncludesOwnSources the caller
            // set on it.
            ComputeSystemResult(sourcesResult);

            return sourcesResult;
        }

        /// <summary>
        /// Screening entry point. It needs at least one of name, document or tax id, and at least
        /// one source. In the default mode it runs one query per index kind and merges; with
        /// RequireNameAndDocument it runs a name-only search and an identifier-only search and
        /// combines them with the filtering below.
        /// </summary>
        public TResult Search<TResult, TResultConverter>(
            SourcesSearchTerms terms,
            TResultConverter converter)
            where TResult : ISourcesSearchResult, new()
            where TResultConverter : JsonConverter<TResult>, ISourcesSearchResultConverter
        {
            if (terms == null) { throw new ArgumentNullException(nameof(terms)); }
            if (converter == null) { throw new ArgumentNullException(nameof(converter)); }

            // A request with none of the three search terms is rejected before any query is built.
            if (!terms.Name.IsPresent() && !terms.Document.IsPresent() && !terms.IdTributaria.IsPresent())
            {
                // Ninguno de Nombre, Documento o IdTributario fueron reportados
                throw new ArgumentException(L("Ldi.Search.EmptySearchTerms.All"));
            }

            // Sources are required because SearchElastic routes each source to an index by its
            // Kind.Code, and the queries filter on source names.
            if (terms.Sources == null || terms.Sources.Length == 0)
            {
                //No fueron reportados Sources
                throw new ArgumentException(L("Ldi.Search.EmptySearchTerms.Sources"));
            }

            //1. Si RequireNameAndDocument == true, entonces hay que efectuar dos busquedas, una por
            //Nombre, y la otra por Documento o IdTributario. Al final, todos los resultados unicamente
            //deben reemeplazar los resultados que coincidan en ambas busquedas (AND / &&).
            //NO PUEDE EXISTIR LA POSIBILIDAD DE QUE EXISTAN DOS REGISTROS CON ID 112 EN EL RESULTADO FINAL
            if (terms.RequireNameAndDocument)
            {
                // This mode needs a name and at least one identifier; e.g. name plus tax id
                // passes, while a name alone or a document alone throws.
                if (!terms.Name.IsPresent() || (!terms.Document.IsPresent() && !terms.IdTributaria.IsPresent()))
                {
                    throw new ArgumentException(L("Ldi.Search.EmptySearchTerms.Required"));
                }

                // Collects the combined hits; 1024 is only the initial capacity.
                var finalResult = new List<Hit>(1024);

                //Primero efectuar la busqueda por Nombre nada mas
                (TResult sourcesResult, TResult clientSourcesResult) = SearchElastic<TResult, TResultConverter>(new SourcesSearchTerms
                {
                    Name = terms.Name,
                    Document = null,
                    IdTributaria = null,
                    FactorSimilitud = terms.FactorSimilitud,
                    FactorSimilitudInverso = terms.FactorSimilitudInverso,
                    RequireNameAndDocument = terms.RequireNameAndDocument,
                    Sources = terms.Sources
                }, converter);

                // Only the Hits of this merge are used below; its counters and flags are
                // recalculated later.
                var byNameResult = MergeResults(sourcesResult, clientSourcesResult);

                //Segundo efectuar la busqueda por Documento o ID Tributario nada mas
                (sourcesResult, clientSourcesResult) = SearchElastic<TResult, TResultConverter>(new SourcesSearchTerms
                {
                    Name = null,
                    Document = terms.Document,
                    IdTributaria = terms.IdTributaria,
                    FactorSimilitud = terms.FactorSimilitud,
                    FactorSimilitudInverso = terms.FactorSimilitudInverso,
                    RequireNameAndDocument = terms.RequireNameAndDocument,
                    Sources = terms.Sources
                }, converter);

                // byDocResult comes from the identifier-only query, so its hits are exact
                // identifier matches without name scoring.
                var byDocResult = MergeResults(sourcesResult, clientSourcesResult);

                // Times only the filtering; each search already raised its own events.
                var sw = Stopwatch.StartNew();

                //Ahora hay que hacer el filtrado
                //Primero insertar todos los resultados obtenidos por nombre:
                //- Aquellos que contengan IdTributaria o documentp y que coincidan exactamente con la busqueda
                //- Aquellos que no contengan IdTributario o documento
                foreach (var item in byNameResult.Hits)
                {
                    // A name hit is kept when it has neither document nor tax id, or when one of
                    // them equals the requested value by ordinal, case-sensitive string
                    // comparison, stricter than the analyzed match used in queries. Name hits
                    // carrying a different identifier are dropped. E.g. requesting document 123: a
                    // hit with 123 is kept and flagged, one with 456 is dropped, one with neither
                    // is kept unflagged.
                    if (!item.Documento.IsPresent() &&
                        !item.IdTributaria.IsPresent())
                    {
                        //Resultados que no tienen documento ni idtributario
                        finalResult.Add(item);
                    }
                    else if (terms.Document.IsPresent() && terms.Document == item.Documento ||
                            terms.IdTributaria.IsPresent() && terms.IdTributaria == item.IdTributaria)
                    {
                        // Marks a hit found by both name and identifier; the flag later sets
                        // HasDocumentHits and so FoundDocument. It changes the hit object shared
                        // with byNameResult.
                        item.IsDocumentMatch = true;
                        finalResult.Add(item);
                    }
                }

                //Ahora insertar los resultados por documento:
                //- Que no sean parte de los resultados por nombre
                foreach (var hit in byDocResult.Hits)
                {
                    //Resultados por documento que no son parte de los resultados por nombre
                    if (!finalResult.Any(x => x.Id == hit.Id))
                    {
                        // Identifier-only hits enter with the flag cleared. The Id check runs
                        // against the growing list, so a hit already added, whether from the name
                        // results or earlier in this loop, is never added twice.
                        hit.IsDocumentMatch = false;
                        finalResult.Add(hit);
                    }
                }

                //Me invento una respuesta natural
                var searchResult = new TResult
                {
                    IncludesOwnSources = terms.Sources.Any(x => x.Kind.Code == "OWN")
                };

                //Procesar metadatos de la lista
                //y almacenar en la respuesta
                if (finalResult.Any())
                {
                    // When finalResult is empty these properties keep the values TResult's
                    // constructor gives them.
                    searchResult.MatchCount = finalResult.Count;
                    // Max and Min are only called inside this branch because both throw on an
                    // empty sequence.
                    searchResult.MaxScore = finalResult.Max(x => x.Score);
                    searchResult.MinScore = finalResult.Min(x => x.Score);
                    searchResult.Hits = finalResult.ToArray();
                    searchResult.HasDocumentHits = finalResult.Any(x => x.IsDocumentMatch);
                }

                // Computed on a fresh result, so SystemResult holds only the flag derived here.
                ComputeSystemResult(searchResult);

                sw.Stop();
                ProcessDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));

                return searchResult;
            }
            else
            {
                (TResult sourcesResult, TResult clientSourcesResult) = SearchElastic<TResult, TResultConverter>(terms, converter);

                // Set before merging because MergeResults copies IncludesOwnSources from
                // sourcesResult into a new result, or returns sourcesResult itself.
                sourcesResult.IncludesOwnSources = terms.Sources.Any(x => x.Kind.Code == "OWN");

                var sw = Stopwatch.StartNew();
                TResult searchResult = MergeResults(sourcesResult, clientSourcesResult);
                sw.Stop();
                ProcessDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));

                return searchResult;
            }
        }

        /// <summary>
        /// Builds, logs and sends one query to the given index, then checks it; preparation and
        /// gateway events bracket the two phases. Only this path also logs the response body.
        /// </summary>
        private StringResponse SearchElastic(SourcesSearchTerms terms, string indexName)
        {
            var sw = Stopwatch.StartNew();
            // BuildSearchBody chooses the identifier, name or combined shape from which terms are
            // present.
            var searchBody = BuildSearchBody(terms);
            _logger.Debug($"SearchBody -> GET {indexName}/_search  "
                + JsonConvert.SerializeObject(searchBody, Formatting.None));

            sw.Stop();
            PreparationDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));

            sw = Stopwatch.StartNew();
            var response = _elasticClient.Search<StringResponse>(indexName, PostData.Serializable(searchBody));
            // The body is logged before the success check, so failed responses are logged too.
            _logger.Debug($"ResponseBody -> {response.Body}");
            sw.Stop();
            GatewayDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));

            // An unsuccessful response throws here as StatusCodeException; the generic
            // SearchElastic catches it to add a readable message.
            ThrowIfElasticResponseIsNotSuccess(response, nameof(SearchElastic));

            return response;
        }

        /// <summary>
        /// Runs the non-OWN sources against the main index and the OWN sources against the client
        /// index, each with a copy of terms whose Sources is narrowed to that kind. Returns (main,
        /// client): main is a fresh TResult when no non-OWN source exists, and client stays default
        /// when no OWN source exists, which MergeResults treats as nothing to merge.
        /// </summary>
        private (TResult, TResult) SearchElastic<TResult, TResultConverter>(
            SourcesSearchTerms terms,
            TResultConverter converter)
            where TResult : ISourcesSearchResult, new()
            where TResultConverter : JsonConverter<TResult>, ISourcesSearchResultConverter
        {
            // nameof yields "SearchElastic" for either overload, so errors from both name the same
            // method.
            string targetMethod = $"{GetType().FullName}.{nameof(SearchElastic)}";

            // Each variable is assigned only in its branch below; the defaults matter when that
            // branch does not run.
            TResult searchResult = default;
            TResult clientSourcesResult = default;
            StringResponse response = null;

            //Verificar si the terms.Sources contiene grupos que **no son**
            //tipo "OWN"
            if (terms.Sources.Any(x => x.Kind.Code != "OWN"))
            {
                // The copy keeps every other term unchanged, so the source clause in the query
                // names only non-OWN sources.
                try
                {
                    response = SearchElastic(new SourcesSearchTerms
                    {
                        Name = terms.Name,
                        Document = terms.Document,
                        IdTributaria = terms.IdTributaria,
                        FactorSimilitud = terms.FactorSimilitud,
                        FactorSimilitudInverso = terms.FactorSimilitudInverso,
                        RequireNameAndDocument = terms.RequireNameAndDocument,
                        Sources = terms.Sources.Where(x => x.Kind.Code != "OWN").ToArray()
                    }, _indexName);

                    // The caller's converter turns the main index body into TResult.
                    Stopwatch sw = Stopwatch.StartNew();
                    searchResult = JsonConvert.DeserializeObject<TResult>(response.Body, converter);
                    sw.Stop();
                    ProcessDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));
                }
                catch (JsonException jex)
                {
                    throw new StatusCodeException(new Error
                    {
                        Code = "InvalidSearchEngineResponse",
                        Target = Target,
                        Message = L("Ldi.SearchEngine.InvalidResponse"),
                        Details = new ErrorCollection
                        {
                            new Error
                            {
                                Code = nameof(JsonException),
                                Target = Target,
                                Message = jex.Message
                            },
                            new Error
                            {
                                Code = "SearchEngineResponseBody",
                                Target = Target,
                                Message = response?.Body
                            }
                        }
                    }, 502, targetMethod);
                }
                catch (StatusCodeException ex)
                {
                    // When a detail code is index_not_found_exception, compared case-insensitively
                    // and added from root causes by ThrowIfElasticResponseIsNotSuccess, a
                    // localized message about the main index is inserted first among the details.
                    if (ex.Error?.Details?.Any(x => "index_not_found_exception".Equals(x.Code, StringComparison.OrdinalIgnoreCase)) == true)
                    {
                        ex.Error.Details.Insert(0, new Error
                        {
                            Code = "UserReadableMessage",
                            Target = Target,
                            Message = L("Ldi.SearchEngine.PeltafenIndexNotFound")
                        });
                    }

                    // throw; rethrows the same exception with its stack trace, now carrying the
                    // inserted detail.
                    throw;
                }
            }
            else
            {
                // No non-OWN sources: an empty TResult is used so MergeResults always receives a
                // main result.
                searchResult = new TResult();
            }

            // Checked independently of the branch above, so a mix of kinds queries both indexes,
            // main first and client second.
            if (terms.Sources.Any(x => x.Kind.Code == "OWN"))
            {
                try
                {
                    // Same copy of terms, narrowed to OWN sources and sent to the client index.
                    response = SearchElastic(new SourcesSearchTerms
                    {
                        Name = terms.Name,
                        Document = terms.Document,
                        IdTributaria = terms.IdTributaria,
                        FactorSimilitud = terms.FactorSimilitud,
                        FactorSimilitudInverso = terms.FactorSimilitudInverso,
                        RequireNameAndDocument = terms.RequireNameAndDocument,
                        Sources = terms.Sources.Where(x => x.Kind.Code == "OWN").ToArray()
                    }, _clientIndexName);

                    Stopwatch sw = Stopwatch.StartNew();
                    clientSourcesResult = JsonConvert.DeserializeObject<TResult>(response.Body, converter);
                    sw.Stop();
                    ProcessDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));
                }
                catch (JsonException jex)
                {
                    throw new StatusCodeException(new Error
                    {
                        Code = "InvalidSearchEngineResponse",
                        Target = Target,
                        Message = L("Ldi.SearchEngine.InvalidResponse"),
                        Details = new ErrorCollection
                        {
                            new Error
                            {
                                Code = nameof(JsonException),
                                Target = Target,
                                Message = jex.Message
                            },
                            new Error
                            {
                                Code = "SearchEngineResponseBody",
                                Target = Target,
                                Message = response?.Body
                            }
                        }
                    }, 502, targetMethod);
                }
                catch (StatusCodeException ex)
                {
                    // Same enrichment as for the main index, but with the client-index message, so
                    // the caller can tell which index was missing.
                    if (ex.Error?.Details?.Any(x => "index_not_found_exception".Equals(x.Code, StringComparison.OrdinalIgnoreCase)) == true)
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

            return (searchResult, clientSourcesResult);
        }

        /// <summary>
        /// Returns silently on success. On failure it throws 502: with status, reason, type and one
        /// detail per root cause when a server error can be read from the response, otherwise with
        /// the client's DebugInformation. Callers pass nameof explicitly, so CallerMemberName only
        /// fills method when it is omitted.
        /// </summary>
        private void ThrowIfElasticResponseIsNotSuccess(StringResponse response, [CallerMemberName] string method = "")
        {
            // Names the failing method in the exception, e.g.
            // "...ElasticSearchService.SearchElastic".
            string targetMethod = $"{GetType().FullName}.{method}";

            // Success covers both transport and HTTP status; nothing else is checked here.
            if (!response.Success)
            {
                // Reads a structured server error from the response when one is present.
                if (response.TryGetServerError(out ServerError serverError))
                {
                    var se = new StatusCodeException(new Error
                    {
                        Code = "UnsuccessfullResponse",
                        Target = Target,
                        Message = L("Ldi.ElasticSearchService.UnsuccessfullResponse"),
                        Details = new ErrorCollection
                        {
                            new Error
                            {
                                Code = "ServerErrorStatus",
                                Target = Target,
                                Message = Convert.ToString(serverError.Status)
                            },
                            new Error
                            {
                                Code = "ServerErrorErrorReason",
                                Target = Target,
                                Message = serverError.Error?.Reason
                            },
                            new Error
                            {
                                Code = "ServerErrorErrorType",
                                Target = Target,
                                Message = serverError.Error?.Type
                            }
                        }
                    }, 502, targetMethod);

                    // Each root cause becomes a detail whose Code is the cause's type, which is
                    // where the index_not_found_exception check in SearchElastic finds its match.
                    if (serverError?.Error?.RootCause != null)
                    {
                        foreach (var rootCause in serverError.Error.RootCause)
                        {
                            se.Error.Details.Add(new Error
                            {
                                Code = rootCause.Type,
                                Target = Target,
                                Message = rootCause.Reason
                            });
                        }
                    }

                    // Thrown after all root causes have been appended to the details.
                    throw se;
                }

                // Reached when no server error can be read, e.g. when the request never got a
                // response; DebugInformation is then the only description available.
                throw new StatusCodeException(new Error
                {
                    Code = "UnsuccessfullResponse",
                    Target = Target,
                    Message = L("Ldi.ElasticSearchService.UnsuccessfullResponse"),
                    Details = new ErrorCollection
                    {
                        new Error
                        {
                            Code = "DebugInformation",
                            Target = Target,
                            Message = response.DebugInformation
                        }
                    }
                }, 502, targetMethod);
            }
        }               

        /// <summary>
        /// Looks up a message in the "Ldi" localization source; every user-facing message in this
        /// class goes through it.
        /// </summary>
        private string L(string name)
        {
            return _localizationManager.GetString("Ldi", name);
        }

        /// <summary>
        /// Returns one autoridad for a document number and type from the fixed igj_autoridades
        /// index, or the default when the converter yields no items. tipoDocumento defaults to "1".
        /// Null or empty arguments throw, but whitespace passes.
        /// </summary>
        public IgjAutoridad FindOneAutoridadDelDocumento(string numeroDocumento, string tipoDocumento = "1")
        {
            if (string.IsNullOrEmpty(numeroDocumento))
            {
                throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + ": numeroDocumento");
            }

            if (string.IsNullOrEmpty(tipoDocumento))
            {
                throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + ": tipoDocumento");
            }

            string targetMethod = $"{GetType().FullName}.FindOneAutoridadDelDocumento";
            Stopwatch sw = Stopwatch.StartNew();

            // Both clauses are filters, so they must both match and add no score; with no sort,
            // size 1 returns whichever matching document the engine ranks first.
            var searchBody = new
            {
                size = 1,
                query = new
                {
                    @bool = new
                    {
                        filter = new object[]
                        {
                            new
                            {
                                match = new
                                {
                                    numero_documento = numeroDocumento
                                }
                            },
                            new
                            {
                                match = new
                                {
                                    tipo_documento = tipoDocumento
                                }
                            }
                        }
                    }
                }
            };

            // The logged path names the fixed index; the constructor's index names play no part
            // here.
            _logger.Debug($"SearchBody -> GET igj_autoridades/_search " + JsonConvert.SerializeObject(searchBody, Formatting.None));

            sw.Stop();
            PreparationDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));

            // Reset followed by Start zeroes the stopwatch, so the gateway figure excludes
            // preparation time.
            sw.Reset();
            sw.Start();
            StringResponse response = _elasticClient.Search<StringResponse>(IndexIgjAutoridades, PostData.Serializable(searchBody));

            // Runs before the stopwatch stops, so a failed call throws without raising
            // GatewayDuration.
            ThrowIfElasticResponseIsNotSuccess(response, nameof(FindOneAutoridadDelDocumento));

            sw.Stop();
            GatewayDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));

            try
            {
                sw.Reset();
                sw.Start();

                // IgjAutoridadListConverter maps the hits to a list; FirstOrDefault keeps only its
                // first item.
                var result = JsonConvert.DeserializeObject<List<IgjAutoridad>>(response.Body, new IgjAutoridadListConverter());

                sw.Stop();

                ProcessDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));

                return result.FirstOrDefault();
            }
            catch (JsonException jex)
            {
                throw new StatusCodeException(new Error
                {
                    Code = "InvalidSearchEngineResponse",
                    Target = Target,
                    Message = L("Ldi.SearchEngine.InvalidResponse"),
                    Details = new ErrorCollection
                    {
                        new Error
                        {
                            Code = nameof(JsonException),
                            Target = Target,
                            Message = jex.Message
                        },
                        new Error
                        {
                            Code = "SearchEngineResponseBody",
                            Target = Target,
                            Message = response?.Body
                        }
                    }
                }, 502, targetMethod);
            }
        }

        /// <summary>
        /// Returns up to 30 autoridades for a document number and type, collapsed on
        /// numero_correlativo so each distinct value appears only once. inner_hits named "latest"
        /// requests one record per group; whether the converter reads them depends on
        /// IgjAutoridadListConverter.
        /// </summary>
        public List<IgjAutoridad> GetAutoridadesDelDocumentoAgrupandoNumeroCorrelativo(string numeroDocumento, string tipoDocumento = "1")
        {
            if (string.IsNullOrEmpty(numeroDocumento))
            {
                throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + ": numeroDocumento");
            }

            if (string.IsNullOrEmpty(tipoDocumento))
            {
                throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + ": tipoDocumento");
            }

            string targetMethod = $"{GetType().FullName}.GetAutoridadesDelDocumentoAgrupandoNumeroCorrelativo";
            Stopwatch sw = Stopwatch.StartNew();

            // Collapsing is applied after the filters; size 30 then caps the number of groups
            // returned.
            var searchBody = new
            {
                size = 30,
                query = new
                {
                    @bool = new
                    {
                        filter = new object[]
                        {
                            new
                            {
                                // The same two exact filters as FindOneAutoridadDelDocumento, with
                                // tipoDocumento defaulting to "1".
                                match = new
                                {
                                    numero_documento = numeroDocumento
                                }
                            },
                            new
                            {
                                match = new
                                {
                                    tipo_documento = tipoDocumento
                                }
                            }
                        }
                    }
                },
                collapse = new { field = "numero_correlativo", inner_hits = new { name = "latest", size = 1 } }
            };

            _logger.Debug($"SearchBody -> GET igj_autoridades/_search " + JsonConvert.SerializeObject(searchBody, Formatting.None));

            sw.Stop();
            PreparationDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));

            sw.Reset();
            sw.Start();
            StringResponse response = _elasticClient.Search<StringResponse>(IndexIgjAutoridades, PostData.Serializable(searchBody));

            // The success check precedes the gateway event, as in FindOneAutoridadDelDocumento.
            ThrowIfElasticResponseIsNotSuccess(response, nameof(GetAutoridadesDelDocumentoAgrupandoNumeroCorrelativo));

            sw.Stop();
            GatewayDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));

            try
            {
                sw.Reset();
                sw.Start();

                // Returns the converter's list as is, one item per collapsed group it reads.
                var result = JsonConvert.DeserializeObject<List<IgjAutoridad>>(response.Body, new IgjAutoridadListConverter());

                sw.Stop();

                ProcessDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));

                return result;
            }
            catch (JsonException jex)
            {
                throw new StatusCodeException(new Error
                {
                    Code = "InvalidSearchEngineResponse",
                    Target = Target,
                    Message = L("Ldi.SearchEngine.InvalidResponse"),
                    Details = new ErrorCollection
                    {
                        new Error
                        {
                            Code = nameof(JsonException),
                            Target = Target,
                            Message = jex.Message
                        },
                        new Error
                        {
                            Code = "SearchEngineResponseBody",
                            Target = Target,
                            Message = response?.Body
                        }
                    }
                }, 502, targetMethod);
            }
        }

        /// <summary>
        /// Returns up to 30 autoridades sharing a numero_correlativo, collapsed on numero_documento
        /// so each document appears once. Null, empty and whitespace input are all rejected, with
        /// ArgumentNullException rather than the ArgumentException used by the two lookups above.
        /// </summary>
        public List<IgjAutoridad> GetAutoridadesPorNumeroCorrelativo(string numeroCorrelativo)
        {
            if (string.IsNullOrWhiteSpace(numeroCorrelativo))
            {
                throw new ArgumentNullException(L("Ldi.ArgumentNullOrEmpty") + ": numeroCorrelativo");
            }

            string targetMethod = $"{GetType().FullName}.GetAutoridadesPorNumeroCorrelativo";
            Stopwatch sw = Stopwatch.StartNew();

            // A single filter clause; collapsing on numero_documento removes repeated documents
            // before size 30 applies.
            var searchBody = new
            {
                size = 30,
                query = new
                {
                    @bool = new
                    {
                        filter = new object[]
                        {
                            new
                            {
                                match = new
                                {
                                    numero_correlativo = numeroCorrelativo
                                }
                            }
                        }
                    }
                },
                collapse = new { field = "numero_documento", inner_hits = new { name = "latest", size = 1 } }
            };

            _logger.Debug($"SearchBody -> GET igj_autoridades/_search " + JsonConvert.SerializeObject(searchBody, Formatting.None));

            sw.Stop();
            PreparationDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));

            sw.Reset();
            sw.Start();
            StringResponse response = _elasticClient.Search<StringResponse>(IndexIgjAutoridades, PostData.Serializable(searchBody));

            // A failed response throws before GatewayDuration is raised.
            ThrowIfElasticResponseIsNotSuccess(response, nameof(GetAutoridadesPorNumeroCorrelativo));

            sw.Stop();
            GatewayDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));

            try
            {
                sw.Reset();
                sw.Start();

                // Same converter as the other autoridad lookups, so hits from this query map to
                // IgjAutoridad the same way.
                var result = JsonConvert.DeserializeObject<List<IgjAutoridad>>(response.Body, new IgjAutoridadListConverter());

                sw.Stop();

                ProcessDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));

                return result;
            }
            catch (JsonException jex)
            {
                throw new StatusCodeException(new Error
                {
                    Code = "InvalidSearchEngineResponse",
                    Target = Target,
                    Message = L("Ldi.SearchEngine.InvalidResponse"),
                    Details = new ErrorCollection
                    {
                        new Error
                        {
                            Code = nameof(JsonException),
                            Target = Target,
                            Message = jex.Message
                        },
                        new Error
                        {
                            Code = "SearchEngineResponseBody",
                            Target = Target,
                            Message = response?.Body
                        }
                    }
                }, 502, targetMethod);
            }

        }

        /// <summary>
        /// Finds sociedades in the fixed igj_entidades index matching any of the given numeros
        /// correlativos. A null array throws; an empty array returns an empty list without
        /// contacting the engine. size 30 caps the result, so more than 30 matches are cut off.
        /// </summary>
        public List<IgjSociedad> GetSociedadesPorNumeroCorrelativo(params string[] numerosCorrelativos)
        {
            if (numerosCorrelativos == null)
            {
                throw new ArgumentNullException(nameof(numerosCorrelativos));
            }

            string targetMethod = $"{GetType().FullName}.GetSociedadesPorNumeroCorrelativo";

            // The early return skips the search, the events and the logging entirely.
            if (numerosCorrelativos.Length == 0)
            {
                return new List<IgjSociedad>(0);
            }

            Stopwatch sw = Stopwatch.StartNew();

            // Starts empty and gains one clause per input value in the loop below.
            object[] matches = new object[0];

            foreach (var numeroCorrelativo in numerosCorrelativos)
            {
                // The array grows by one on each pass, so the final matches array has exactly one
                // clause per input; e.g. three numbers give three clauses.
                Array.Resize(ref matches, matches.Length + 1);
                matches[matches.Length - 1] = (new
                {
                    match = new { numero_correlativo = numeroCorrelativo.ToString() }
                });
            }

            // A bool query with only should clauses needs at least one to match, so a sociedad
            // matching any of the numbers is returned.
            var searchBody = new
            {
                size = 30,
                query = new
                {
                    @bool = new
                    {
                        should = matches
                    }
                }
            };

            _logger.Debug($"SearchBody -> GET igj_entidades/_search " + JsonConvert.SerializeObject(searchBody, Formatting.None));

            sw.Stop();
            PreparationDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));

            sw.Reset();
            sw.Start();
            // Posts to the fixed index; the explicit object type argument serializes the anonymous
            // body as is.
            var response = _elasticClient.Search<StringResponse>(SourceIgjEntidades, PostData.Serializable<object>(searchBody));

            ThrowIfElasticResponseIsNotSuccess(response, nameof(GetSociedadesPorNumeroCorrelativo));

            sw.Stop();
            GatewayDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));

            try
            {
                sw.Reset();
                sw.Start();
                // IgjSociedadListConverter maps the hits to the returned list.
                var result = JsonConvert.DeserializeObject<List<IgjSociedad>>(response.Body, new IgjSociedadListConverter());
                sw.Stop();

                ProcessDuration?.Invoke(this, new StopwatchEventArgs(sw.ElapsedMilliseconds));

                return result;
            }
            catch (JsonException jex)
            {
                // Same 502 shape as the other lookups, with the parser message and the raw body as
                // details.
                throw new StatusCodeException(new Error
                {
                    Code = "InvalidSearchEngineResponse",
                    Target = Target,
                    Message = L("Ldi.SearchEngine.InvalidResponse"),
                    Details = new ErrorCollection
                    {
                        new Error
                        {
                            Code = nameof(JsonException),
                            Target = Target,
                            Message = jex.Message
                        },
                        new Error
                        {
                            Code = "SearchEngineResponseBody",
                            Target = Target,
                            Message = response?.Body
                        }
                    }
                }, 502, targetMethod);
            }
        }

        #endregion
    }
}
