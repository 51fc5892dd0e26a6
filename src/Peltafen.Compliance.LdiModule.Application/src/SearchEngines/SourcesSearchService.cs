/*
 * Builds Elasticsearch query bodies as anonymous objects, sends them through the low-level client
 * and turns the raw JSON responses into typed results with Newtonsoft converters. Each public
 * search runs in the same order: validate arguments, build and debug-log the body, send it, pass
 * the response to ThrowIfNotSuccess, then deserialize. PreparationDuration, GatewayDuration and
 * ProcessDuration are raised around those three phases. Failed calls and unreadable bodies both
 * surface as StatusCodeException with status 502 and nested Error details. The free-text path runs
 * SearchAsync, then SearchImplAsync, then BuildSearchBody, which picks one of three builders
 * sharing the dis_max token blocks and the script score.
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

namespace Peltafen.Compliance.LdiModule.SearchEngines
{
	/// <summary>
	/// Keeps one low-level client for its lifetime, created from the endpoint settings in the
	/// constructor; all fields are readonly, so the only state that changes after construction is
	/// the set of event handlers.
	/// </summary>
	internal sealed class SourcesSearchService
	{
		private readonly ILogger _logger;
		private readonly ILocalizationManager _lm;
		private readonly SettingsModels.ExternalServiceEndpoint _settings;
		private readonly ElasticLowLevelClient _lowLevelClient;

		/// <summary>
		/// Null dependencies throw at construction, so the methods below use the fields without
		/// checking them again.
		/// </summary>
		public SourcesSearchService(
			ILogger logger,
			ILocalizationManager localizationManager,
			SettingsModels.ExternalServiceEndpoint settings) 
		{
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
			_lm = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
			_settings = settings ?? throw new ArgumentNullException(nameof(settings));

			// Only BaseUri supplies the node address, so the client talks to a single endpoint; a
			// null or malformed value makes the Uri constructor throw here.
			var config = new ConnectionConfiguration(new Uri(settings.BaseUri));

			// Basic authentication is applied only when both the user name and the password are
			// present.
			if (settings.UserName.IsPresent() && settings.Password.IsPresent())
			{
				config.BasicAuthentication(settings.UserName, settings.Password);
			}

			// Failed calls come back as responses with Success false instead of exceptions;
			// ThrowIfNotSuccess depends on this.
			config.ThrowExceptions(false);

			_lowLevelClient = new ElasticLowLevelClient(config);
		}

		/// <summary>
		/// Put in the Target of every Error this class builds, nested details included.
		/// </summary>
		private const string Target = "ESService";

		/// <summary>
		/// Index searched by the three autoridad methods.
		/// </summary>
		private const string IndexIgjAutoridades = "igj_autoridades";

		private const string SourceIgjSociedades = "IGJ_SOCIEDADES";

		/// <summary>
		/// Index searched by GetSociedadesPorNumeroCorrelativoAsync.
		/// </summary>
		private const string SourceIgjEntidades = "igj_entidades";

		/// <summary>
		/// Each timing event carries elapsed milliseconds. Preparation covers body building and
		/// debug logging, gateway covers the HTTP call plus the success check, and process covers
		/// deserialization. Handlers run synchronously on the search path, so a slow or throwing
		/// handler delays or aborts the search.
		/// </summary>
		public event StopwatchEventHandler? PreparationDuration;
		public event StopwatchEventHandler? GatewayDuration;
		public event StopwatchEventHandler? ProcessDuration;

		/// <summary>
		/// Returns the first record matching both the document number and the document type, or
		/// null when there is none. The default type is "1".
		/// </summary>
		public async Task<IgjAutoridad?> FindOneAutoridadDelDocumentoAsync(string numeroDocumento, string tipoDocumento = "1")
		{
			// Full method name handed to StatusCodeException so the error shows where
			// deserialization failed.
			string method = GetType().FullName + ".FindOneAutoridadDelDocumentoAsync";

			// IsNullOrEmpty lets whitespace-only values through, and they are sent to the search
			// unchanged.
			if (string.IsNullOrEmpty(numeroDocumento)) throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + ": " + nameof(numeroDocumento));
			if (string.IsNullOrEmpty(tipoDocumento)) throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + ": " + nameof(tipoDocumento));

			var stw = new Stopwatch();
			stw.Start();

			// Both match clauses sit under must, so a hit needs both the number and the type; size
			// 1 asks the server for a single hit.
			var body = new
			{
				size = 1,
				query = new
				{
					@bool = new
					{
						must = new object[]
						{
							new { match = new { numero_documento = numeroDocumento } },
							new { match = new { Tipo_Documento = tipoDocumento } }
						}
					}
				}
			};

			// Logged before the stopwatch stops, so logging time counts toward preparation.
			_logger.Debug($"SearchBody -> GET igj_autoridades/_search " + JsonConvert.SerializeObject(body));

			stw.Stop();
			PreparationDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

			stw.Reset();
			stw.Start();

			// The success check follows the call directly; ThrowIfNotSuccess learns this method's
			// name through CallerMemberName.
			StringResponse response = await _lowLevelClient.SearchAsync<StringResponse>(
				IndexIgjAutoridades, PostData.Serializable(body));

			// Throwing here skips GatewayDuration, so listeners only receive timings for
			// successful calls.
			ThrowIfNotSuccess(response);

			stw.Stop();
			GatewayDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

			try
			{
				stw.Reset();
				stw.Start();

				// The converter maps the whole raw search response to the list, so how hits and
				// zero hits are read is decided there.
				List<IgjAutoridad> autoridades =
					JsonConvert.DeserializeObject<List<IgjAutoridad>>(response.Body, new IgjAutoridadListConverter());

				stw.Stop();
				ProcessDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

				// FirstOrDefault yields null when the converted list is empty, which is how a
				// missing record reaches the caller.
				return autoridades.FirstOrDefault();
			}
			catch (JsonException ex)
			{
				var error = new Error()
				{
					Code = "InvalidSearchEngineResponse",
					Target = Target,
					Message = L("Ldi.SearchEngine.InvalidResponse"),
					Details = new ErrorCollection
					{
						new Error { Code = "JsonException", Target = Target, Message = ex.Message },
						new Error { Code = "SearchEngineResponseBody", Target = Target, Message = response?.Body },
					}
				};

				// A body the converter cannot read is reported as 502, and the raw body is kept in
				// the details for diagnosis.
				throw new StatusCodeException(error, statusCode: 502, method);
			}
		}

		public async Task<List<IgjAutoridad>> GetAutoridadesDelDocumentoAgrupandoNumeroCorrelativoAsync(string numeroDocumento, string tipoDocumento = "1")
		{
			string method = GetType().FullName + ".GetAutoridadesDelDocumentoAgrupandoNumeroCorrelativoAsync";

			if (string.IsNullOrEmpty(numeroDocumento))
			{
				throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + ": " + nameof(numeroDocumento));
			}

			if (string.IsNullOrEmpty(tipoDocumento))
			{
				throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + ": " + nameof(tipoDocumento));
			}

			var stw = new Stopwatch();
			stw.Start();

			// Same two must clauses as the single-record search, but collapse keeps one top hit
			// per distinct numero_correlativo value. Size 30 therefore caps the number of
			// collapsed groups, and inner_hits named latest adds one extra hit to each group.
			var body = new
			{
				size = 30,
				query = new
				{
					@bool = new
					{
						must = new object[]
						{
							new { match = new { numero_documento = numeroDocumento } },
							new { match = new { Tipo_Documento = tipoDocumento } }
						}
					}
				},
				collapse = new
				{
					field = "numero_correlativo",
					inner_hits = new
					{
						name = "latest",
						size = 1
					}
				}
			};

			_logger.Debug($"SearchBody -> GET igj_autoridades/_search " + JsonConvert.SerializeObject(body));

			stw.Stop();
			PreparationDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

			stw.Reset();
			stw.Start();

			StringResponse response = await _lowLevelClient.SearchAsync<StringResponse>(
				IndexIgjAutoridades, PostData.Serializable(body));

			ThrowIfNotSuccess(response);

			stw.Stop();
			GatewayDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

			try
			{
				stw.Reset();
				stw.Start();

				var autoridades =
					JsonConvert.DeserializeObject<List<IgjAutoridad>>(response.Body, new IgjAutoridadListConverter());

				stw.Stop();
				ProcessDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

				return autoridades;
			}
			catch (JsonException ex)
			{
				var error = new Error()
				{
					Code = "InvalidSearchEngineResponse",
					Target = Target,
					Message = L("Ldi.SearchEngine.InvalidResponse"),
					Details = new ErrorCollection
					{
						new Error { Code = "JsonException", Target = Target, Message = ex.Message },
						new Error { Code = "SearchEngineResponseBody", Target = Target, Message = response?.Body },
					}
				};

				throw new StatusCodeException(error, statusCode: 502, method);
			}
		}

		public async Task<List<IgjAutoridad>> GetAutoridadesPorNumeroCorrelativoAsync(string numeroCorrelativo)
		{
			string method = GetType().FullName + ".GetAutoridadesPorNumeroCorrelativoAsync";

			// Unlike the document-based methods, this also rejects whitespace-only input.
			if (string.IsNullOrWhiteSpace(numeroCorrelativo))
			{
				throw new ArgumentNullException(L("Ldi.ArgumentNullOrEmpty") + ": " + nameof(numeroCorrelativo));
			}

			var stw = new Stopwatch();
			stw.Start();

			// Matches a single correlativo and collapses on numero_documento, so each document
			// number appears once, with up to 30 of them.
			var body = new
			{
				size = 30,
				query = new
				{
					@bool = new
					{
						must = new object[]
						{
							new { match = new { Numero_Correlativo = numeroCorrelativo } }
						}
					}
				},
				collapse = new
				{
					field = "numero_documento",
					inner_hits = new
					{
						name = "latest",
						size = 1
					}
				}
			};

			_logger.Debug($"SearchBody -> GET igj_autoridades/_search " + JsonConvert.SerializeObject(body));

			stw.Stop();
			PreparationDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

			stw.Reset();
			stw.Start();

			StringResponse response = await _lowLevelClient.SearchAsync<StringResponse>(
				IndexIgjAutoridades, PostData.Serializable(body));

			ThrowIfNotSuccess(response);

			stw.Stop();
			GatewayDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

			try
			{
				stw.Reset();
				stw.Start();

				var autoridades =
					JsonConvert.DeserializeObject<List<IgjAutoridad>>(response.Body, new IgjAutoridadListConverter());

				stw.Stop();
				ProcessDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

				return autoridades;
			}
			catch (JsonException ex)
			{
				var error = new Error()
				{
					Code = "InvalidSearchEngineResponse",
					Target = Target,
					Message = L("Ldi.SearchEngine.InvalidResponse"),
					Details = new ErrorCollection
					{
						new Error { Code = "JsonException", Target = Target, Message = ex.Message },
						new Error { Code = "SearchEngineResponseBody", Target = Target, Message = response?.Body },
					}
				};

				throw new StatusCodeException(error, statusCode: 502, method);
			}
		}

		/// <summary>
		/// Returns what FechaNovedadResultConverter reads from the single top-sorted hit of the
		/// given index.
		/// </summary>
		public async Task<GetFechaNovedadResponse> GetFechaNovedadAsync(string indexName)
		{
			// Checked before the method name is built; this message is literal text, not
			// localized.
			if (string.IsNullOrWhiteSpace(indexName))
			{
				throw new ArgumentException("Argument indexName is null or empty.");
			}

			string method = GetType().FullName + ".GetFechaNovedadAsync";

			var stw = new Stopwatch();
			stw.Start();

			// Filter clauses do not score, so the order comes only from the sort script. The name
			// field must match the current year from the server's local clock, and fechanovedad
			// must exist. The script splits fechanovedad on '/' and joins the pieces as third,
			// second, first, so a dd/mm/yyyy value becomes the number yyyymmdd. Sorting that
			// descending with size 1 returns the newest entry.
			var body = new
			{
				size = 1,
				query = new
				{
					@bool = new
					{
						filter = new object[]
						{
							new { match = new { name = new { query = DateTime.Today.Year.ToString() } } },
							new { exists = new { field = "fechanovedad" } }
						}
					}
				},
				sort = new
				{
					_script = new
					{
						type = "number",
						script = new
						{
							lang = "painless",
							source = "def split_date = params['_source'].fechanovedad.splitOnToken('/');return Long.parseLong(split_date[2] + split_date[1] + split_date[0]);"
						},
						order = "desc"
					}
				}
			};

			_logger.Debug($"SearchBody -> GET {indexName}/_search  " + JsonConvert.SerializeObject(body));

			stw.Stop();
			PreparationDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

			// Declared before the try so the catch block can still attach the body.
			StringResponse? response = null;

			try
			{
				stw.Reset();
				stw.Restart();

				response = await _lowLevelClient.SearchAsync<StringResponse>(
					indexName, PostData.Serializable(body));

				// A StatusCodeException raised here is not a JsonException, so it passes the catch
				// below unchanged.
				ThrowIfNotSuccess(response);

				stw.Stop();
				GatewayDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

				stw.Reset();
				stw.Restart();

				GetFechaNovedadResponse result =
					JsonConvert.DeserializeObject<GetFechaNovedadResponse>(response.Body, new FechaNovedadResultConverter());

				stw.Stop();
				ProcessDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

				return result;
			}
			catch (JsonException ex)
			{
				var error = new Error()
				{
					Code = "InvalidSearchEngineResponse",
					Target = Target,
					Message = L("Ldi.SearchEngine.InvalidResponse"),
					Details = new ErrorCollection
					{
						new Error { Code = "JsonException", Target = Target, Message = ex.Message },
						new Error { Code = "SearchEngineResponseBody", Target = Target, Message = response?.Body },
					}
				};

				throw new StatusCodeException(error, statusCode: 502, method);
			}
		}

		/// <summary>
		/// A null array throws, while numbers passed one by one or as an array both arrive through
		/// params.
		/// </summary>
		public async Task<List<IgjSociedad>> GetSociedadesPorNumeroCorrelativoAsync(params string[] numerosCorrelativos)
		{
			string method = GetType().FullName + ".GetSociedadesPorNumeroCorrelativoAsync";

			if (numerosCorrelativos == null) throw new ArgumentNullException(nameof(numerosCorrelativos));

			// An empty list of numbers returns an empty result without querying, because a bool
			// query with zero should clauses would match every document.
			if (numerosCorrelativos.Length == 0)
			{
				var all = new List<IgjSociedad>(0);
				return all;
			}

			var stw = new Stopwatch();
			stw.Start();

			// Grows the array by one for each input, adding one match clause per number in input
			// order; duplicates are kept as separate clauses.
			var criterios = new object[0];
			foreach (string numeroCorrelativo in numerosCorrelativos)
			{
				Array.Resize(ref criterios, criterios.Length + 1);
				criterios[criterios.Length - 1] = new
				{
					match = new
					{
						Numero_Correlativo = numeroCorrelativo.ToString(),
					}
				};
			}

			// Each number is an alternative, so a record matching any of them is returned, with at
			// most 30 records.
			var body = new
			{
				size = 30,
				query = new
				{
					@bool = new
					{
						should = criterios
					}
				}
			};

			_logger.Debug($"SearchBody -> GET igj_entidades/_search " + JsonConvert.SerializeObject(body));

			stw.Stop();
			PreparationDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

			stw.Reset();
			stw.Start();

			StringResponse response = await _lowLevelClient.SearchAsync<StringResponse>(
				SourceIgjEntidades, PostData.Serializable(body));

			ThrowIfNotSuccess(response);

			stw.Stop();
			GatewayDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

			try
			{
				stw.Reset();
				stw.Start();

				var sociedades =
					JsonConvert.DeserializeObject<List<IgjSociedad>>(response.Body, new IgjSociedadListConverter());

				stw.Stop();
				ProcessDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

				return sociedades;
			}
			catch (JsonException ex)
			{
				var error = new Error()
				{
					Code = "InvalidSearchEngineResponse",
					Target = Target,
					Message = L("Ldi.SearchEngine.InvalidResponse"),
					Details = new ErrorCollection
					{
						new Error { Code = "JsonException", Target = Target, Message = ex.Message },
						new Error { Code = "SearchEngineResponseBody", Target = Target, Message = response?.Body },
					}
				};

				throw new StatusCodeException(error, statusCode: 502, method);
			}
		}

		/// <summary>
		/// At least one of the name, document or tax ID must be present. Preparation and gateway
		/// timings are raised by SearchImplAsync, and processing timing is raised here.
		/// </summary>
		public async Task<T> SearchAsync<T>(string indexName, SourcesSearchTerms terms, JsonConverter<T> converter)
		{
			string method = GetType().FullName + ".SearchAsync";

			if (indexName.IsNotPresent()) throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + ": " + nameof(indexName));
			if (terms == null) throw new ArgumentNullException(nameof(terms));
			if (converter == null) throw new ArgumentNullException(nameof(converter));

			// At least one of the three terms is required; Sources and the similarity factors are
			// not checked here.
			if (terms.Name.IsNotPresent() && terms.Document.IsNotPresent() && terms.IdTributaria.IsNotPresent())
			{
				throw new ArgumentException(L("Ldi.Search.EmptySearchTerms.All"));
			}

			StringResponse? response = null;

			try
			{
				// SearchImplAsync raises the preparation and gateway events itself. A failed
				// response comes out of it as StatusCodeException, which this catch does not
				// handle.
				response = await SearchImplAsync(terms, indexName);

				var stw = new Stopwatch();
				stw.Start();

				// The caller's converter decides how the body maps to T, so this one method serves
				// any result type.
				T data =
					JsonConvert.DeserializeObject<T>(response.Body, converter);

				stw.Stop();
				ProcessDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

				return data;
			}
			catch (JsonException ex)
			{
				var error = new Error()
				{
					Code = "InvalidSearchEngineResponse",
					Target = Target,
					Message = L("Ldi.SearchEngine.InvalidResponse"),
					Details = new ErrorCollection
					{
						new Error { Code = "JsonException", Target = Target, Message = ex.Message },
						new Error { Code = "SearchEngineResponseBody", Target = Target, Message = response?.Body },
					}
				};

				throw new StatusCodeException(error, statusCode: 502, method);
			}
		}

		private async Task<StringResponse> SearchImplAsync(SourcesSearchTerms terms, string indexName)
		{
			var stw = new Stopwatch();
			stw.Start();

			// BuildSearchBody picks the query shape from which of name, document and tax ID are
			// present.
			object body = BuildSearchBody(terms);

			_logger.Debug($"SearchBody -> GET {indexName}/_search  " + JsonConvert.SerializeObject(body));

			stw.Stop();
			PreparationDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

			stw.Reset();
			stw.Restart();

			StringResponse response = await _lowLevelClient.SearchAsync<StringResponse>(
				indexName, PostData.Serializable(body));

			// Logs the raw response before the success check, so bodies from failed calls are
			// captured too.
			_logger.Debug($"ResponseBody -> " + response.Body);

			ThrowIfNotSuccess(response);

			stw.Stop();
			GatewayDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

			return response;
		}

		/// <summary>
		/// Looks for up to five records sharing the searched document or tax ID. Records from
		/// ExcludeSource are left out. As in GetFechaNovedadAsync, the HTTP call sits inside the
		/// try.
		/// </summary>
		public async Task<T> SearchRelatedItemsAsync<T>(string indexName, SearchSourcesForRelatedItemsInput terms, JsonConverter<T> converter)
		{
			string method = GetType().FullName + ".SearchRelatedItemsAsync";

			if (indexName.IsNotPresent()) throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + ": " + nameof(indexName));
			if (terms == null) throw new ArgumentNullException(nameof(terms));
			if (converter == null) throw new ArgumentNullException(nameof(converter));

			// && binds tighter than ||, so this throws when both the document and the tax ID are
			// absent, or when ExcludeSource is absent, whatever the other terms are.
			if (terms.SearchedDocument.IsNotPresent() && terms.SearchedIdTributaria.IsNotPresent() || terms.ExcludeSource.IsNotPresent())
			{
				throw new ArgumentException(L("Ldi.Search.EmptySearchTerms.All"));
			}

			var stw = new Stopwatch();
			stw.Start();

			// Exactly one branch assigns this. The guard above ensures at least one identifier, so
			// the last branch only runs with a tax ID and no document.
			object[] should = null;

			if (terms.SearchedDocument.IsPresent() && terms.SearchedIdTributaria.IsPresent())
			{
				should = new object[]
				{
					new { match = new { Numero_Documento = terms.SearchedDocument } },
					new { match = new { Numero_Id_Tributaria = terms.SearchedIdTributaria } }
				};
			}
			else if (terms.SearchedDocument.IsPresent())
			{
				should = new object[]
				{
					new { match = new { Numero_Documento = terms.SearchedDocument } }
				};
			}
			else
			{
				should = new object[]
				{
					new {match = new {Numero_Id_Tributaria = terms.SearchedIdTributaria}}
				};
			}

			// With no must or filter clause, Elasticsearch requires at least one should clause to
			// match, so every hit matches the document or the tax ID. must_not drops any record
			// whose condition matches NOT or whose fuente_id matches the excluded source.
			var body = new
			{
				size = 5,
				query = new
				{
					@bool = new
					{
						should = should,
						must_not = new object[]
						{
							new { match = new { condition = "NOT" } },
							new { match = new { fuente_id = terms.ExcludeSource } }
						}
					}
				}
			};

			_logger.Debug($"SearchBody -> GET {indexName}/_search  " + JsonConvert.SerializeObject(body));

			stw.Stop();
			PreparationDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

			StringResponse? response = null;

			try
			{
				stw.Reset();
				stw.Restart();

				response = await _lowLevelClient.SearchAsync<StringResponse>(
					indexName, PostData.Serializable(body));

				ThrowIfNotSuccess(response);

				stw.Stop();
				GatewayDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

				stw.Reset();
				stw.Restart();

				T data =
					JsonConvert.DeserializeObject<T>(response.Body, converter);

				stw.Stop();
				ProcessDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

				return data;
			}
			catch (JsonException ex)
			{
				var error = new Error()
				{
					Code = "InvalidSearchEngineResponse",
					Target = Target,
					Message = L("Ldi.SearchEngine.InvalidResponse"),
					Details = new ErrorCollection
					{
						new Error { Code = "JsonException", Target = Target, Message = ex.Message },
						new Error { Code = "SearchEngineResponseBody", Target = Target, Message = response?.Body },
					}
				};

				throw new StatusCodeException(error, statusCode: 502, method);
			}
		}

		/// <summary>
		/// Only reached when Success is false. With a parsed server error, its status, reason, type
		/// and every root cause go into the details; otherwise DebugInformation does. Either way it
		/// raises 502, and the caller's gateway timing event is never raised.
		/// </summary>
		private void ThrowIfNotSuccess(StringResponse response, [CallerMemberName] string method = "")
		{
			// CallerMemberName fills method with the caller's name, for example SearchImplAsync,
			// which is then qualified with the type name.
			method = GetType().FullName + "." + method;

			// A successful response returns without doing anything, which lets every search call
			// this unconditionally.
			if (response.Success == false)
			{
				ServerError? ess;

				// This branch is taken when the client can read a structured server error from the
				// response.
				if (response.TryGetServerError(out ess))
				{
					var errorCore = new Error
					{
						Code = "UnsuccessfullResponse",
						Target = Target,
						Message = L("Ldi.ElasticSearchService.UnsuccessfullResponse"),
						Details = new ErrorCollection
						{
							new Error { Code = "ServerErrorStatus", Target = Target, Message = Convert.ToString(ess!.Status) },
							new Error { Code = "ServerErrorErrorReason", Target = Target, Message = ess!.Error?.Reason },
							new Error { Code = "ServerErrorErrorType", Target = Target, Message = ess!.Error?.Type },
						}
					};

					var exception = new StatusCodeException(errorCore, statusCode: 502, method);

					// ess is non-null on this branch, but Error and RootCause may not be.
					if (ess?.Error?.RootCause != null)
					{
						foreach (ErrorCause errorCause in ess.Error.RootCause)
						{
							// Root causes are appended after the three fixed details, each with
							// its type as Code and its reason as Message.
							exception.Error.Details.Add(new Error { Code = errorCause.Type, Target = Target, Message = errorCause.Reason });
						}
					}

					throw exception;
				}
				else
				{
					// Without a parsed server error, the client's DebugInformation text is the
					// only detail; with ThrowExceptions off, this also carries transport failures
					// that have no server body.
					var error = new Error
					{
						Code = "UnsuccessfullResponse",
						Target = Target,
						Message = L("Ldi.ElasticSearchService.UnsuccessfullResponse"),
						Details = new ErrorCollection
						{
							new Error { Code = "DebugInformation", Target = Target, Message = response.DebugInformation },
						}
					};

					throw new StatusCodeException(error, statusCode: 502, method);
				}
			}
		}

		/// <summary>
		/// Resolves a resource name from the Ldi localization source; every user-facing message in
		/// this class goes through it.
		/// </summary>
		private string L(string name) => _lm.GetString("Ldi", name);

		/// <summary>
		/// The search is by identifier only when the name is absent, and by name only when both
		/// identifiers are absent; any other combination takes the combined path. SearchAsync
		/// rejects the case where all three are absent before this point.
		/// </summary>
		private static object BuildSearchBody(SourcesSearchTerms request)
		{
			// The two predicates cannot both be true, since one needs the name absent and the
			// other present. The combined builder therefore receives exactly the cases with a name
			// and at least one identifier.
			if (IsBusquedaPorDocumentoOIdTributaria(request))
			{
				return BuildSearchBodyByDocumentoAndIdTributaria(request);
			}

			if (IsBusquedaPorNombre(request))
			{
				return BuildSearchBodyByNombre(request);
			}

			// busqueda por Documento e Id Tributaria y por Nombre
			return BuildSearchBodyByNombreAndDocumento(request);
		}

		/// <summary>
		/// Builds a bool query of should clauses with minimum_should_match 1. The minimum is needed
		/// because a filter makes should clauses optional, and without it any record from the
		/// listed sources would match. Source names joined by spaces form one match query that
		/// accepts any of them; sources A and B become the query "A B".
		/// </summary>
		private static object BuildSearchBodyByDocumentoAndIdTributaria(SourcesSearchTerms request)
		{
			// A null filter here relies on the serializer's null handling; when Sources is empty,
			// no source restriction is intended.
			var filter = request.Sources != null && request.Sources.Length > 0
				? new object[] { new { match = new { fuente_id = new { query = string.Join(" ", request.Sources!.Select(x => x.Name)) } } } }
				: null;

			if (request.Document.IsPresent() && request.IdTributaria.IsPresent())
			{
				return new
				{
					query = new
					{
						@bool = new
						{
							should = new object[]
							{
								new { match = new { Numero_Documento =    new { query = request.Document,     analyzer = "standard" } } },
								new { match = new { Numero_Id_Tributaria = new { query = request.IdTributaria, analyzer = "standard" } } }
							},
							filter = filter,
							minimum_should_match = 1
						}
					}
				};
			}

			// Only the document is present on this path.
			if (request.Document.IsPresent())
			{
				return new
				{
					query = new
					{
						@bool = new
						{
							should = new object[]
							{
								new { match = new { Numero_Documento =    new { query = request.Document,     analyzer = "standard" } } }
							},
							filter = filter,
							minimum_should_match = 1
						}
					}
				};
			}

			// Reached only with a tax ID and no document, since BuildSearchBody sends only
			// identifier-bearing requests here.
			return new
			{
				query = new
				{
					@bool = new
					{
						should = new object[]
						{
							new { match = new { Numero_Id_Tributaria = new { query = request.IdTributaria, analyzer = "standard" } } }
						},
						filter = filter,
						minimum_should_match = 1
					}
				}
			};
		}

		private static object BuildSearchBodyByNombre(SourcesSearchTerms request)
		{
			// Consecutive separators would yield empty tokens; these are dropped so they do not
			// count in tokens.Length or in searchedwords. For example, "Perez, Juan" splits into
			// "Perez", "Juan", giving 2.
			string[] tokens = request.Name!.Split(new char[] { ' ', ',', '.', }, StringSplitOptions.RemoveEmptyEntries);
			// One dis_max block per token, each scoring at most 100.
			var queries = new object[tokens.Length];
			var useFiltering = request.Sources != null && request.Sources.Length > 0;

			for (int i = 0; i < tokens.Length; i++)
			{
				queries[i] = CreateBloqueDisMax(tokens[i]);
			}

			// With sources given, the source match sits in the function's filter. It decides which
			// documents get the script score rather than limiting which documents the query
			// returns.
			if (useFiltering)
			{
				// tie_breaker 1 adds up every token block's score, so a three-token name matched
				// exactly scores 300. boost_mode replace makes the script result the final score.
				// min_score then drops anything below FactorSimilitud, with at most 1000 hits.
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
									queries = queries,
									tie_breaker = 1
								}
							},
							boost_mode = "replace",
							functions = new object[]
							{
								new
								{
									filter = new { match = new { fuente_id = new { query = string.Join(" ", request.Sources!.Select(x => x.Name)) } } },
									script_score = BuildScriptScore(tokens.Length, request.FactorSimilitudInverso)
								}
							}
						}
					}
				};
			}
			else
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
									queries = queries,
									tie_breaker = 1
								}
							},
							boost_mode = "replace",
							script_score = BuildScriptScore(tokens.Length, request.FactorSimilitudInverso),
						}
					}
				};
			}
		}

		private static object BuildSearchBodyByNombreAndDocumento(SourcesSearchTerms request)
		{
			// Tokenized exactly as in BuildSearchBodyByNombre, so searchedwords equals the number
			// of token blocks.
			string[] tokens = request.Name!.Split(new char[] { ' ', ',', '.', }, StringSplitOptions.RemoveEmptyEntries);
			var tokenQueries = new object[tokens.Length];
			var useFiltering = request.Sources != null && request.Sources.Length > 0;

			// 101 per token keeps a document or tax ID hit above any name-only score, since a full
			// exact name match averages 100 per token. For example, with 3 tokens the boost is 303
			// against at most 300 from the name.
			int docBoost = 101 * tokens.Length;
			// Identifier clauses use constant_score, so a hit counts as a flat docBoost whatever
			// the term frequency.
			var shouldQueries = new List<object>();
			// Each identifier that is present adds its own clause, so a record matching both gets
			// one docBoost from each.
			if (!string.IsNullOrWhiteSpace(request.Document))
			{
				shouldQueries.Add(new
				{
					constant_score = new
					{
						filter = new
						{
							match = new
							{
								Numero_Documento = new
								{
									query = request.Document,
									analyzer = "standard"
								}
							}
						},
						boost = docBoost
					}
				});
			}
			if (!string.IsNullOrWhiteSpace(request.IdTributaria))
			{
				shouldQueries.Add(new
				{
					constant_score = new
					{
						filter = new
						{
							match = new
							{
								Numero_Id_Tributaria = new
								{
									query = request.IdTributaria,
									analyzer = "standard"
								}
							}
						},
						boost = docBoost
					}
				});
			}
			for (int i = 0; i < tokens.Length; i++)
			{
				tokenQueries[i] = CreateBloqueDisMaxWithTieBreaker(tokens[i]);
			}
			// All token blocks go into one nested dis_max, which then takes part in the outer
			// query as a single entry next to the identifier clauses.
			shouldQueries.Add(new
			{
				dis_max = new
				{
					queries = tokenQueries,
					tie_breaker = 1
				}
			});

			if (useFiltering)
			{
				// The outer dis_max also uses tie_breaker 1, so identifier hits and the name score
				// add together instead of only the highest counting.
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
									queries = shouldQueries.ToArray(),
									tie_breaker = 1
								}
							},
							boost_mode = "replace",
							functions = new object[]
							{
								new
								{
									filter = new { match = new { fuente_id = new { query = string.Join(" ", request.Sources!.Select(x => x.Name)) } } },
									script_score = BuildScriptScore(tokens.Length, request.FactorSimilitudInverso)
								}
							}
						}
					}
				};
			}
			else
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
									queries = shouldQueries.ToArray(),
									tie_breaker = 1
								}
							},
							boost_mode = "replace",
							script_score = BuildScriptScore(tokens.Length, request.FactorSimilitudInverso),
						}
					}
				};
			}
		}

		/// <summary>
		/// Converts the percentage to a fraction for the script, so 20 becomes 0.2; 0 disables the
		/// word-count penalty.
		/// </summary>
		private static decimal ComputeWordCountWeight(int factorSimilitudInverso)
		{
			decimal weight = Convert.ToDecimal(factorSimilitudInverso) / 100m;

			return weight;
		}

		/// <summary>
		/// The expression averages _score over searchedwords and returns that average untouched
		/// when it is exactly 101, as for a lone identifier hit of 303 with 3 tokens. Otherwise it
		/// subtracts average times (1 - searchedwords / nombre.length) times the weight, whenever
		/// searchedwords is below nombre.length. With 2 tokens, nombre.length 4, weight 0.2 and
		/// average 100, that is 100 - 100 * 0.5 * 0.2 = 90. At or above nombre.length the factor
		/// becomes 0 and nothing is subtracted.
		/// </summary>
		private static object BuildScriptScore(int searchedWords, int wordCountWeight)
		{
			return new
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
		}

		/// <summary>
		/// Scores one name token by its best form of match: exact 100, one edit 90, two edits 85,
		/// phonetic 50. With no tie_breaker only the highest of the four counts, so an exact hit
		/// that also matches fuzzily still scores 100.
		/// </summary>
		private static object CreateBloqueDisMax(string term)
		{
			// The field being matched is named "standard", and the analyzer is also "standard".
			var exact = new { constant_score = new { filter = new { match = new { standard = new { query = term, analyzer = "standard" } } }, boost = 100 } };
			// Runs the term through the index analyzer named soundexanalyzer and scores 50 when
			// its output matches.
			var phonetic = new { constant_score = new { filter = new { match = new { standard = new { query = term, analyzer = "soundexanalyzer" } } }, boost = 50 } };
			// fuzziness lets that many edits separate the term from an indexed token; one edit
			// scores 90 and two score 85.
			var prefixLf1 = new { constant_score = new { filter = new { match = new { standard = new { query = term, fuzziness = 1, analyzer = "standard" } } }, boost = 90 } };
			var prefixLf2 = new { constant_score = new { filter = new { match = new { standard = new { query = term, fuzziness = 2, analyzer = "standard" } } }, boost = 85 } };

			var queries = new object[]
			{
				exact, phonetic, prefixLf1, prefixLf2
			};

			return new
			{
				dis_max = new
				{
					queries = queries
				}
			};
		}
		/// <summary>
		/// Same scoring as CreateBloqueDisMax, but with tie_breaker 0 set explicitly, so a token is
		/// never credited twice.
		/// </summary>
		private static object CreateBloqueDisMaxWithTieBreaker(string term)
		{
			var exact = new { constant_score = new { filter = new { match = new { standard = new { query = term, analyzer = "standard" } } }, boost = 100 } };
			var phonetic = new { constant_score = new { filter = new { match = new { standard = new { query = term, analyzer = "soundexanalyzer" } } }, boost = 50 } };
			var prefixLf1 = new { constant_score = new { filter = new { match = new { standard = new { query = term, fuzziness = 1, analyzer = "standard" } } }, boost = 90 } };
			var prefixLf2 = new { constant_score = new { filter = new { match = new { standard = new { query = term, fuzziness = 2, analyzer = "standard" } } }, boost = 85 } };

			var queries = new object[]
			{
				exact, phonetic, prefixLf1, prefixLf2
			};

			return new
			{
				dis_max = new
				{
					queries = queries,
					tie_breaker = 0
				}
			};
		}

		/// <summary>
		/// True only for a name with neither identifier, the case routed to
		/// BuildSearchBodyByNombre.
		/// </summary>
		private static bool IsBusquedaPorNombre(SourcesSearchTerms request)
		{
			return request.Name.IsPresent() && request.Document.IsNotPresent() && request.IdTributaria.IsNotPresent();
		}

		/// <summary>
		/// True when the name is absent and at least one identifier is present, the case routed to
		/// BuildSearchBodyByDocumentoAndIdTributaria.
		/// </summary>
		private static bool IsBusquedaPorDocumentoOIdTributaria(SourcesSearchTerms request)
		{
			return request.Name.IsNotPresent() && (request.Document.IsPresent() || request.IdTributaria.IsPresent());
		}
	}
}
