/*
 * Queries an external RUAF gateway with an HTTP GET and turns its JSON array reply into
 * PackColombiaRUAFDto items. The one public method does its work in this order: it checks the
 * arguments, builds the query string, sends the request, maps chosen HTTP status codes to
 * StatusCodeException errors, and then deserializes the body. Three stopwatch events report how
 * long each stage took: preparing the request, waiting on the gateway, and reading and parsing the
 * reply. Any failure inside the call leaves the method as a StatusCodeException with localized
 * text and, once it has been read, the raw response body.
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
    /// Fields are set once in the constructor and never changed afterwards. Each call builds its
    /// own stopwatch, request message and HttpClient.
    /// </summary>
    internal sealed class PackColombiaRUAFSearchService
    {
        #region - Constants -
        /// <summary>
        /// Used as the Target of every Error this class raises, so a caller can tell which search
        /// service failed.
        /// </summary>
        private const string Target = nameof(PackColombiaRUAFSearchService);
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
        /// Initializes a new instance of the <see cref="PackColombiaRUAFSearchService" /> class.
        /// </summary>
        /// <param name="logger">Logger instance</param>
        /// <param name="localizationManager">Localization Manager</param>
        /// <param name="settings">External service endpoint settings</param>
        public PackColombiaRUAFSearchService(
            ILogger logger,
            ILocalizationManager localizationManager,
            ExternalServiceEndpoint settings)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _lm = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // The User-Agent value is the full type name, a slash, and then the assembly version.
            _userAgent = $"{GetType().FullName}/{GetType().Assembly.GetName().Version}";
        }
        #endregion

        #region - Events -
        /// <summary>
        /// On a successful call these fire in this order. Preparation covers building the request,
        /// gateway covers SendAsync alone, and process covers reading and deserializing the body.
        /// Handlers run synchronously inside the try block, so an exception thrown by a handler
        /// comes back as a 500 StatusCodeException.
        /// </summary>
        public event StopwatchEventHandler PreparationDuration;
        public event StopwatchEventHandler GatewayDuration;
        public event StopwatchEventHandler ProcessDuration;
        #endregion

        #region - Private methods -
        /// <summary>
        /// Looks up a localized message by key in the "Ldi" source. It is used for both the
        /// argument errors and the response errors.
        /// </summary>
        private string L(string name) => _lm.GetString("Ldi", name);
        #endregion

        #region - Public methods -
        /// <summary>
        /// Search the RUAF registry through external gateway
        /// </summary>
        /// <param name="identificacion"></param>
        /// <param name="fecha_expedicion"></param>
        /// <param name="tipo_identificacion"></param>
        public async Task<PackColombiaRUAFDto[]> GetPackColombiaRUAFAsync(string identificacion, string fecha_expedicion, string tipo_identificacion = "cc")
        {
            // These checks run before the try block, so the ArgumentExceptions reach the caller as
            // they are and are not wrapped as 500 errors.
            if (string.IsNullOrWhiteSpace(identificacion)) throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + $": {nameof(identificacion)}");
            if (string.IsNullOrWhiteSpace(fecha_expedicion)) throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + $": {nameof(fecha_expedicion)}");
            // A blank type is sent as an empty parameter value. The "cc" default applies only when
            // the caller omits the argument.
            if (string.IsNullOrWhiteSpace(tipo_identificacion)) tipo_identificacion = "";

            var src = $"{GetType().FullName}.{nameof(GetPackColombiaRUAFAsync)}";

            // Declared outside the try so the catch blocks can attach whatever body was read. It
            // stays null if the failure happens before the body is read.
            string responseContent = null;
            try
            {
                var stw = new Stopwatch();
                stw.Start();

                // Trimming spaces and a trailing slash puts the query directly after the path, so
                // a base of " X/ " becomes "X?identificacion=...". If BaseUri is null, the string
                // starts with "?", new Uri rejects that relative form, and the general catch
                // reports a 500.
                var requestUri = $"{_settings.BaseUri?.Trim().TrimEnd('/')}";
                // Each value is percent-encoded. For example, "a b" is sent as "a%20b", and an "&"
                // inside a value cannot start a new parameter.
                requestUri += $"?identificacion={Uri.EscapeDataString(identificacion)}";
                requestUri += $"&fecha_expedicion={Uri.EscapeDataString(fecha_expedicion)}";
                requestUri += $"&tipo_identificacion={Uri.EscapeDataString(tipo_identificacion)}";

                // Only the base address is logged. The query string that carries the
                // identification values is left out.
                _logger.Info("ServiceRequest -> " + _settings.BaseUri?.Trim().TrimEnd('/'));

                var request = new HttpRequestMessage(HttpMethod.Get, new Uri(requestUri));
                request.Headers.Add(UserAgentHeader, _userAgent);
                request.Headers.Add("x-api-key", "YOUR_API_KEY");

                stw.Stop();
                PreparationDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));
                stw.Reset();
                stw.Start();

                // The client and the response are disposed whenever the method leaves this scope,
                // including through the throws below.
                using var client = new HttpClient();
                using var response = await client.SendAsync(request);

                stw.Stop();
                // If SendAsync throws, this event is skipped and the general catch reports a 500.
                GatewayDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                // The service could has executed. 
                if (response.StatusCode == HttpStatusCode.NotFound)
                    throw new StatusCodeException(new Error { Code = nameof(HttpStatusCode.NotFound), Target = Target, Message = L("Ldi.SearchEngine.NotFoundRUAF") }, 404, src);
                // Like the 404 check above, each of these known statuses is mapped to its own code
                // and localized message. Their bodies are never read, so no response content is
                // attached.
                if (response.StatusCode == HttpStatusCode.BadRequest)
                    throw new StatusCodeException(new Error { Code = nameof(HttpStatusCode.BadRequest), Target = Target, Message = L("Ldi.SearchEngine.BadRequestRUAF") }, 400, src);
                if (response.StatusCode == HttpStatusCode.GatewayTimeout)
                    throw new StatusCodeException(new Error { Code = nameof(HttpStatusCode.GatewayTimeout), Target = Target, Message = L("Ldi.SearchEngine.GatewayTimeoutRUAF") }, 504, src);
                if (response.StatusCode == HttpStatusCode.BadGateway)
                    throw new StatusCodeException(new Error { Code = nameof(HttpStatusCode.BadGateway), Target = Target, Message = L("Ldi.SearchEngine.BadRequestRUAF") }, 502, src);

                // Response dont success
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    // Any other status that is not 200 keeps its numeric code and reason phrase.
                    // This includes other 2xx codes such as 204. The body is read inside the
                    // initializer and also stored in responseContent for the catch blocks.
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

                // The stopwatch restarts only after every status check has passed, so
                // ProcessDuration is raised only for a 200 reply.
                stw.Reset();
                stw.Start();

                // otherwise
                responseContent = await response.Content.ReadAsStringAsync();
                PackColombiaRUAFDto[] result = null;
                // Expects a JSON array. A literal null body gives a null result without an error.
                // Malformed JSON, or a single object, raises a JsonException that is handled
                // below.
                result = JsonConvert.DeserializeObject<PackColombiaRUAFDto[]>(responseContent);

                stw.Stop();
                ProcessDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                return result;
            }
            catch (StatusCodeException)
            {
                // Rethrowing here stops the status-mapped errors from being caught again by catch
                // (Exception) and rewrapped as 500. This clause has to stay above that one.
                throw;
            }
            catch (JsonException jex)
            {
                // A 200 reply whose body cannot be parsed is reported as 502. Its details carry
                // the parser message and the raw body.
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
                // Everything else becomes a 500. That includes network failures, HttpClient
                // timeouts, an invalid URI and handler exceptions. The details carry the exception
                // type, its message, and any body already read.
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
