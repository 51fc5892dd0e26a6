/*
 * Looks up one party in an external RUCOM gateway by identification number and role, and
 * deserializes the reply as a single PackColombiaRUCOMDto object. The call takes the same path as
 * the other registry services: it checks input, builds an escaped query string, sends a GET with
 * fixed headers, and checks the status. Only 404 and 400 get their own localized messages. Any
 * other status that is not 200 keeps its own numeric code. Preparation, gateway and processing
 * times are reported through three events. Every failure past the argument check surfaces as a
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
    /// Only read-only fields are set in the constructor. The stopwatch, request message and
    /// HttpClient are created fresh on every call.
    /// </summary>
    internal sealed class PackColombiaRUCOMSearchService
    {
        #region - Constants -
        /// <summary>
        /// The class name is stamped as Target on every Error raised here.
        /// </summary>
        private const string Target = nameof(PackColombiaRUCOMSearchService);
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
        /// Initializes a new instance of the <see cref="PackColombiaRUCOMSearchService" /> class.
        /// </summary>
        /// <param name="logger">Logger instance</param>
        /// <param name="localizationManager">Localization Manager</param>
        /// <param name="settings">External service endpoint settings</param>
        public PackColombiaRUCOMSearchService(
            ILogger logger,
            ILocalizationManager localizationManager,
            ExternalServiceEndpoint settings)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _lm = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // Built once per instance from the type's full name and its assembly version. It is
            // sent as the User-Agent header on every request.
            _userAgent = $"{GetType().FullName}/{GetType().Assembly.GetName().Version}";
        }
        #endregion

        #region - Events -
        /// <summary>
        /// These handlers are invoked synchronously inside the try block. If a handler throws, the
        /// exception is wrapped as a 500 by the general catch.
        /// </summary>
        public event StopwatchEventHandler PreparationDuration;
        public event StopwatchEventHandler GatewayDuration;
        public event StopwatchEventHandler ProcessDuration;
        #endregion

        #region - Private methods -
        /// <summary>
        /// Resolves a key from the "Ldi" localization source.
        /// </summary>
        private string L(string name) => _lm.GetString("Ldi", name);
        #endregion

        #region - Public methods -
        /// <summary>
        /// Search the RUCOM registry through external gateway
        /// </summary>
        /// <param name="identificacion"></param>
        /// <param name="rol"></param>
        public async Task<PackColombiaRUCOMDto> GetPackColombiaRUCOMAsync(string identificacion, string rol = "comercializador")
        {
            // This check is outside the try, so a blank identification reaches the caller as a
            // plain ArgumentException.
            if (string.IsNullOrWhiteSpace(identificacion)) throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + $": {nameof(identificacion)}");
            // Unlike the identification, a blank role is not an error. It falls back to the same
            // "comercializador" default that applies when the argument is omitted.
            if (string.IsNullOrWhiteSpace(rol)) rol = "comercializador";

            var src = $"{GetType().FullName}.{nameof(GetPackColombiaRUCOMAsync)}";

            // Kept outside the try so the error details can include the body. It is still null if
            // the request never got a reply.
            string responseContent = null;
            try
            {
                var stw = new Stopwatch();
                stw.Start();

                // With a trimmed base of "X", the final address is "X?identificacion=...&rol=...".
                // A null BaseUri leaves only the relative query, which new Uri rejects, so the
                // general catch reports a 500.
                var requestUri = $"{_settings.BaseUri?.Trim().TrimEnd('/')}";
                requestUri += $"?identificacion={Uri.EscapeDataString(identificacion)}";
                requestUri += $"&rol={Uri.EscapeDataString(rol)}";

                // Logs the base address without the query values.
                _logger.Info("ServiceRequest -> " + _settings.BaseUri?.Trim().TrimEnd('/'));

                var request = new HttpRequestMessage(HttpMethod.Get, new Uri(requestUri));
                request.Headers.Add(UserAgentHeader, _userAgent);
                request.Headers.Add("x-api-key", "YOUR_API_KEY");

                stw.Stop();
                PreparationDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));
                stw.Reset();
                stw.Start();

                using var client = new HttpClient();
                // The response is disposed on every exit path, including the throws that follow.
                using var response = await client.SendAsync(request);

                stw.Stop();
                GatewayDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                // The service could has executed. 
                if (response.StatusCode == HttpStatusCode.NotFound)
                    throw new StatusCodeException(new Error { Code = nameof(HttpStatusCode.NotFound), Target = Target, Message = L("Ldi.SearchEngine.NotFoundRUCOM") }, 404, src);
                // Only 404 and 400 have mapped messages here. A 502 or 504 from this gateway falls
                // through to the generic branch and keeps its own status number.
                if (response.StatusCode == HttpStatusCode.BadRequest)
                    throw new StatusCodeException(new Error { Code = nameof(HttpStatusCode.BadRequest), Target = Target, Message = L("Ldi.SearchEngine.BadRequestRUCOM") }, 400, src);

                // Response dont success
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    // Carries the gateway's reason phrase and raw body. The body is assigned to
                    // responseContent inside the initializer.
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

                // Timing restarts only for a 200 reply, so ProcessDuration never fires on an error
                // path.
                stw.Reset();
                stw.Start();

                // otherwise
                responseContent = await response.Content.ReadAsStringAsync();
                PackColombiaRUCOMDto result = null;
                // Expects one JSON object, not an array. A literal null body returns null.
                // Malformed JSON, or an array, raises a JsonException.
                result = JsonConvert.DeserializeObject<PackColombiaRUCOMDto>(responseContent);

                stw.Stop();
                ProcessDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                return result;
            }
            catch (StatusCodeException)
            {
                // Must stay before catch (Exception). Otherwise the 404, 400 and other mapped
                // errors would be rewrapped as 500.
                throw;
            }
            catch (JsonException jex)
            {
                // A 200 reply that cannot be parsed is reported as 502, with the parser message
                // and the body attached.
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
                // Covers failures such as an unreachable host, a timeout or an invalid URI. The
                // exception type and message, plus any body read so far, go into the details.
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
