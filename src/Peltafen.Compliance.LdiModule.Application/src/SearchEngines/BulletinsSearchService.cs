/*
 * Queries a remote search engine over HTTP for bulletins and turns its JSON reply into a search
 * output. SearchAsync builds the query text with BuildQ and Phrase, composes a GET URL from the
 * endpoint settings, and adds a User-Agent header. When both credentials are set, it also adds a
 * Basic Authorization header. It times three stages and raises PreparationDuration,
 * GatewayDuration and ProcessDuration in that order. A 404 becomes an empty result, while other
 * non-OK statuses and unparsable JSON become a StatusCodeException with structured Error details.
 */
using Abp.Localization;
using Castle.Core.Logging;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.SettingsModels;

namespace Peltafen.Compliance.LdiModule.SearchEngines
{
    internal sealed class BulletinsSearchService
    {
		private const string Target = nameof(BulletinsSearchService);
		private const string UserAgentHeader = "User-Agent";

		private readonly ILogger _logger;
		private readonly ILocalizationManager _lm;
		private readonly ExternalServiceEndpoint _settings;
		private readonly string _userAgent;

		public BulletinsSearchService(ILogger logger, ILocalizationManager localizationManager, ExternalServiceEndpoint settings)
		{
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
			_lm = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
			_settings = settings ?? throw new ArgumentNullException(nameof(settings));
			// The client identifies itself as the full type name, a slash, then the assembly
			// version.
			_userAgent = string.Format("{0}/{1}", GetType().FullName, GetType().Assembly.GetName().Version);
		}

		/// <summary>
		/// Each stage reports its elapsed milliseconds only to subscribers; with no handler
		/// attached, the timing is dropped.
		/// </summary>
		public event StopwatchEventHandler PreparationDuration;
		public event StopwatchEventHandler GatewayDuration;
		public event StopwatchEventHandler ProcessDuration;

		/// <summary>
		/// Example: with Name "Ana", Document "123", Fuzziness 2 and Country "AR", this yields
		/// +("Ana" OR "123"~2) AND pais:"AR". With only a Country, the text starts " AND pais:", so
		/// trimming and dropping the leading "AND " leaves pais:"AR".
		/// </summary>
		private static string BuildQ(BulletinsQuery query)
		{
			StringBuilder q = new StringBuilder(1024);
			// The leading '+' marks the name/document group as required, while the filters after
			// it are joined with AND. If neither name nor document is present, no group is written.
			bool hasName = query.Name.IsPresent(), hasDocument = query.Document.IsPresent();
			if(hasName || hasDocument)
				q.Append(hasName && hasDocument ? "+(" : "+");

			if(query.Name.IsPresent())
				q.Append(Phrase(query.Name));

			if(query.Document.IsPresent()) 
			{
				if (query.Name.IsPresent()) 
					q.Append(" OR ");

				q.Append(Phrase(query.Document));
			}
			
			if(query.Fuzziness > 0 && (hasName || hasDocument))
				q.Append($"~{query.Fuzziness}");

			if(hasName && hasDocument)
				q.Append(')');
				
			if(query.Term.IsPresent())
				q.Append(" +" + Phrase(query.Term));

			if(query.Country.IsPresent())
				q.Append(" AND pais:" + Phrase(query.Country));

			if(query.Region.IsPresent())
				q.Append(" AND provincia:" + Phrase(query.Region));

			if(query.Year > 0)
				q.Append($" AND anio:\"{query.Year}\"");

			string result = q.ToString().TrimStart();
			return result.StartsWith("AND ") ? result.Substring(4) : result;
		}

		private static string Phrase(string value)
		{
			// Backslashes are doubled before quotes are escaped, so the backslashes added for
			// quotes are not doubled again; a"b becomes "a\"b".
			return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
		}

		private AuthenticationHeaderValue GetBasicAuthenticationHeader()
		{
			byte[] credentialBytes = Encoding.UTF8.GetBytes(_settings.UserName + ":" + _settings.Password);
			return new AuthenticationHeaderValue("Basic", Convert.ToBase64String(credentialBytes));
		}
		/// <summary>
		/// Basic authentication is sent only when both user name and password are present; either
		/// one alone sends no header.
		/// </summary>
		private bool IsAuthenticated() => _settings.UserName.IsPresent() && _settings.Password.IsPresent();

		private string L(string name) => _lm.GetString("Ldi", name);

		public async Task<Search.SearchBulletinsOutput> SearchAsync(BulletinsSearchTerms terms, SearchBulletinsOutputConverter converter)
		{
			if (terms == null)
				throw new ArgumentNullException(nameof(terms));
			if (converter == null)
				throw new ArgumentNullException(nameof(converter));

			string logHeader = GetType().FullName + ".SearchAsync";
			string responseContent = null;
			var stopWatch = new Stopwatch();
			stopWatch.Start();

			var q = BuildQ(terms.Query);
			string serviceUri = _settings.BaseUri?.Trim().TrimEnd('/') + "/select?lf=id,attr_filepath,attr_filename,attr_date,content_type,attr_stream_size,pais,provincia,anio&q={0}&wt=json&hl=on&hl.fl=content";
			// The query holds quotes, spaces and plus signs, so it is percent-encoded before
			// substitution; an unencoded + would be read as a space.
			serviceUri = serviceUri.Replace("{0}", Uri.EscapeDataString(q));
			// Rows and start are sent only when positive, so the engine's defaults apply
			// otherwise.
			if(terms.Rows > 0)
				serviceUri += $"&rows={terms.Rows}"; 

			if(terms.Start > 0)
				serviceUri += $"&start={terms.Start}"; 

			// Only the endpoint path is logged, which keeps the query and credentials out of the
			// log.
			_logger.Info("ServiceRequest -> " + _settings.BaseUri?.Trim().TrimEnd('/') + "/select");

			// request:
			var request = new HttpRequestMessage(HttpMethod.Get, new Uri(serviceUri));
			request.Headers.Add(UserAgentHeader, _userAgent);
			if (IsAuthenticated())
				request.Headers.Authorization = GetBasicAuthenticationHeader();

			// Preparation time covers query building, URL composition and header setup.
			stopWatch.Stop();
			PreparationDuration?.Invoke(this, new StopwatchEventArgs(stopWatch.ElapsedMilliseconds));

			try
			{
				stopWatch.Reset();
				stopWatch.Start();
				using var client = new HttpClient();
				using var response = await client.SendAsync(request);
				stopWatch.Stop();
				GatewayDuration?.Invoke(this, new StopwatchEventArgs(stopWatch.ElapsedMilliseconds));

				// Zero results
				if(response.StatusCode == HttpStatusCode.NotFound) 
					return new Search.SearchBulletinsOutput { 
						Terms = terms,
						Count = 0,
						Start = 0,
						Matches = 0,
						Bulletins = Array.Empty<Search.OnLineEvaluationInputBulletin>()
					};

				// Not successfull search result
				if (response.StatusCode != HttpStatusCode.OK)
				{
					// Any other non-OK status is raised with the engine's status code, its reason
					// phrase and the raw body as a detail.
					var error = new Error {
						Code = "UnsuccessfullSearchEngineResponse",
						Target = Target,
						Message = response.ReasonPhrase,
						Details = new ErrorCollection
						{
							new Error {
								Code = "ResponseContent",
								Target = Target,
								Message = await response.Content.ReadAsStringAsync()
							}
						}
					};
					throw new StatusCodeException(error, (int)response.StatusCode, logHeader);
				}

				// Deserialize to output type:
				stopWatch.Reset();
				// Restart zeroes and starts the watch, so the process duration spans reading the
				// body and deserializing it.
				stopWatch.Restart();
				responseContent = await response.Content.ReadAsStringAsync();
				var output = JsonConvert.DeserializeObject<Search.SearchBulletinsOutput>(responseContent, converter);
				stopWatch.Stop();
				ProcessDuration?.Invoke(this, new StopwatchEventArgs(stopWatch.ElapsedMilliseconds));

				return output;
			}
			catch (JsonException ex)
			{
				// Only JSON parsing failures reach this handler; errors from SendAsync propagate
				// unchanged. The body read before parsing is attached for diagnosis.
				var error = new Error {
					Code = "InvalidSearchEngineResponse",
					Target = Target,
					Message = L("Ldi.SearchEngine.InvalidResponse"),
					Details = new ErrorCollection
					{
						new Error {
							Code = "JsonException",
							Target = Target,
							Message = ex.Message
						},
						new Error {
							Code = "ResponseContent",
							Target = Target,
							Message = responseContent
						}
					}
				};
				// Status 502 marks the failure as a bad reply from the upstream engine rather than
				// a fault in the caller's request.
				throw new StatusCodeException(error, 502, logHeader);
			}
		}
    }
}
