/*
 * Searches an external RUES gateway by identification number and/or name and returns an array of
 * PackColombiaRUESResultadosDto results. Both search values are optional. Blank values are sent as
 * empty parameters, so a request with neither value still goes out. The flow matches the other
 * registry services: build an escaped query string, send a GET with fixed headers, map 404 and 400
 * to localized errors, and deserialize the body only for a 200 reply. Three events time
 * preparation, the gateway round trip and parsing. Every failure leaves the method as a
 * StatusCodeException.
 */
using Abp.Localization;
using Castle.Core.Logging;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Diagnostics;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.SettingsModels;
using Newtonsoft.Json;
using Peltafen.Compliance.LdiModule.Search;

namespace Peltafen.Compliance.LdiModule.SearchEngines
{
    /// <summary>
    /// The instance keeps only its logger, localizer, endpoint settings and User-Agent text.
    /// Per-call objects are created inside the search method.
    /// </summary>
    internal sealed class PackColombiaRUESSearchService
    {
        #region - Constants -
        /// <summary>
        /// Every Error raised by this class names it in Target.
        /// </summary>
        private const string Target = nameof(PackColombiaRUESSearchService);
        private const string UserAgentHeader = "User-Agent";
        #endregion

        #region - Field members -
        private readonly ILogger _logger;
        private readonly ILocalizationManager _lm;
        private readonly ExternalServiceEndpoint _settings;
        private readonly string _userAgent;
        #endregion

        #region - Constructors -
        /// <summary>
        /// Initializes a new instance of the <see cref="PackColombiaRUESSearchService" /> class.
        /// </summary>
        /// <param name="logger">Logger instance</param>
        /// <param name="localizationManager">Localization Manager</param>
        /// <param name="settings">External service endpoint settings</param>
        public PackColombiaRUESSearchService(
            ILogger logger,
            ILocalizationManager localizationManager,
            ExternalServiceEndpoint settings)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _lm = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // The User-Agent value is the full type name followed by "/" and the assembly version.
            _userAgent = $"{GetType().FullName}/{GetType().Assembly.GetName().Version}";
        }
        #endregion

        #region - Events -
        /// <summary>
        /// Raised in order, preparation, then gateway, then process, on a full successful call.
        /// Handlers run inside the try, so a throwing handler turns the call into a 500 error.
        /// </summary>
        public event StopwatchEventHandler PreparationDuration;
        public event StopwatchEventHandler GatewayDuration;
        public event StopwatchEventHandler ProcessDuration;
        #endregion

        #region - Private methods -
        /// <summary>
        /// Fetches localized text from the "Ldi" source.
        /// </summary>
        private string L(string name) => _lm.GetString("Ldi", name);
        #endregion

        #region - Public methods -
        /// <summary>
        /// Search the RUES registry through external gateway
        /// </summary>
        /// <param name="identificacion"></param>
        /// <param name="denominacion"></param>
        public async Task<PackColombiaRUESResultadosDto[]> GetPackColombiaRUESAsync(string identificacion = "", string denominacion = "")
        {
            // No argument is required, so no ArgumentException is thrown here. Null or whitespace
            // values are turned into empty strings so that the escaping below always has a string
            // to work on.
            if (string.IsNullOrWhiteSpace(identificacion)) identificacion = "";
            if (string.IsNullOrWhiteSpace(denominacion)) denominacion = "";

            var src = $"{GetType().FullName}.{nameof(GetPackColombiaRUESAsync)}";

            // Lives outside the try so the catch blocks can report the body. It remains null when
            // the failure comes before any body is read.
            string responseContent = null;
            try
            {
                var stw = new Stopwatch();
                stw.Start();

                // For a trimmed base "X" and both values blank, the address becomes
                // "X?identificacion=&denominacion=". A null BaseUri yields a relative string that
                // new Uri rejects, and that becomes a 500.
                var requestUri = $"{_settings.BaseUri?.Trim().TrimEnd('/')}";
                requestUri += $"?identificacion={Uri.EscapeDataString(identificacion)}";
                // Escaping keeps spaces or "&" in a name from breaking the query. For example,
                // "a&b" is sent as "a%26b".
                requestUri += $"&denominacion={Uri.EscapeDataString(denominacion)}";

                // The base address is logged without the search values.
                _logger.Info("ServiceRequest -> " + _settings.BaseUri?.Trim().TrimEnd('/'));

                var request = new HttpRequestMessage(HttpMethod.Get, new Uri(requestUri));
                request.Headers.Add(UserAgentHeader, _userAgent);
                request.Headers.Add("x-api-key", "YOUR_API_KEY");

                stw.Stop();
                PreparationDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));
                stw.Reset();
                stw.Start();

                using var client = new HttpClient();
                // HttpClient and the response are disposed when the method exits, whether it
                // returns or throws.
                using var response = await client.SendAsync(request);

                stw.Stop();
                GatewayDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                // The service could has executed. 
                if (response.StatusCode == HttpStatusCode.NotFound)
                    throw new StatusCodeException(new Error { Code = nameof(HttpStatusCode.NotFound), Target = Target, Message = L("Ldi.SearchEngine.NotFoundRUES") }, 404, src);
                // Only 404 and 400 have their own messages. Other failing statuses go to the
                // generic branch below with their own number.
                if (response.StatusCode == HttpStatusCode.BadRequest)
                    throw new StatusCodeException(new Error { Code = nameof(HttpStatusCode.BadRequest), Target = Target, Message = L("Ldi.SearchEngine.BadRequestRUES") }, 400, src);

                // Response dont success
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    // Used for every remaining status that is not 200. The reason phrase becomes
                    // the message and the raw body is added as a detail.
                    throw new StatusCodeException(new Error
                    {
                        Code = "UnsuccessfullSearchEngineResponse",
                        Target = Target,
                        Message = response.ReasonPhrase,
                        Details = new ErrorCollection
                        {
                            new Error
                            {
                                Code = "ResponseContent",
                                Target = Target,
                                Message = responseContent = await response.Content.ReadAsStringAsync()
                            }
                        }
                    }, (int)response.StatusCode, src);
                }

                // Because timing restarts only here, ProcessDuration is raised only for 200
                // replies.
                stw.Reset();
                stw.Start();

                // otherwise
                responseContent = await response.Content.ReadAsStringAsync();
                PackColombiaRUESResultadosDto[] result = null;
                // Expects a JSON array of results. The literal null yields a null array. Malformed
                // JSON or a non-array value raises a JsonException.
                result = JsonConvert.DeserializeObject<PackColombiaRUESResultadosDto[]>(responseContent);

                stw.Stop();
                ProcessDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                return result;
            }
            catch (StatusCodeException)
            {
                // Passes mapped status errors through unchanged. It has to come before the general
                // catch, which would otherwise turn them into 500.
                throw;
            }
            catch (JsonException jex)
            {
                // Unparseable 200 bodies become 502, with the parser message and the body text as
                // details.
                throw new StatusCodeException(new Error
                {
                    Code = "InvalidSearchEngineResponse",
                    Target = Target,
                    Message = L("Ldi.SearchEngine.InvalidResponse"),
                    Details = new ErrorCollection
                    {
                        new Error { Code = nameof(JsonException), Target = Target, Message = jex.Message },
                        new Error { Code = "ResponseContent", Target = Target, Message = responseContent }
                    }
                }, 502, src);
            }
            catch (Exception ex)
            {
                // Network errors, timeouts, an invalid URI or a handler exception all end here as
                // 500. The details hold the exception type, its message and any body already read.
                throw new StatusCodeException(new Error
                {
                    Code = nameof(HttpStatusCode.InternalServerError),
                    Target = Target,
                    Message = L("Ldi.InternalServerError"),
                    Details = new ErrorCollection
                    {
                        new Error { Code = ex.GetType().FullName, Target = Target, Message = ex.Message },
                        new Error { Code = "ResponseContent", Target = Target, Message = responseContent }
                    }
                }, 500, src);
            }
        }
        #endregion
    }
}
