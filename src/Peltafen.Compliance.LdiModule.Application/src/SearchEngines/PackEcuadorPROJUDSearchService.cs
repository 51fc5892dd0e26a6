/*
 * Looks up court-proceedings records for one identification by sending a GET to a configured
 * endpoint and deserializing the JSON body into an array of DTOs. The single lookup method runs
 * three timed phases in order: request preparation, the send up to response headers, and body
 * reading plus deserialization. PreparationDuration, GatewayDuration and ProcessDuration are
 * raised as each phase finishes, so subscribers see only the phases completed before a failure.
 * Instance state is fixed after construction, and every failure after argument validation leaves
 * as a StatusCodeException whose Error carries a code, this Target and a localized message.
 */
using Newtonsoft.Json;
using Abp.Localization;
using Castle.Core.Logging;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.SettingsModels;
using Peltafen.Compliance.Errors;
using Search = Peltafen.Compliance.LdiModule.Search;

namespace Peltafen.Compliance.LdiModule.SearchEngines
{
    /// <summary>
    /// Queries the court-proceedings registry by identification and reports each phase's duration
    /// through events.
    /// </summary>
    sealed class PackEcuadorPROJUDSearchService
    {
        /// <summary>
        /// Stamped on every Error built here, top-level and detail entries alike, so consumers can
        /// tell which registry produced it.
        /// </summary>
        private const string Target = "PackEcuadorPROJUDSearchService";
        private const string UserAgentHeader = "User-Agent";

        private readonly ILogger _logger;
        private readonly ILocalizationManager _lm;
        private readonly ExternalServiceEndpoint _settings;
        private readonly string _userAgent;

        /// <summary>
        /// Each event fires at most once per call with the elapsed milliseconds of its phase; if a
        /// phase throws, neither its event nor any later one is raised.
        /// </summary>
        public event StopwatchEventHandler PreparationDuration;
        public event StopwatchEventHandler GatewayDuration;
        public event StopwatchEventHandler ProcessDuration;

        /// <summary>
        /// Resolves keys from the "Ldi" localization source for argument and error messages.
        /// </summary>
        private string L(string name) => _lm.GetString("Ldi", name);

        /// <summary>
        /// All three dependencies are required, so a missing one fails at construction instead of
        /// at the first lookup.
        /// </summary>
        public PackEcuadorPROJUDSearchService(
            ILogger logger,
            ILocalizationManager localizationManager,
            ExternalServiceEndpoint settings)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _lm = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _userAgent = string.Format("{0}/{1}", GetType().FullName, GetType().Assembly.GetName().Version);
        }

        /// <summary>
        /// Blank or null identification is rejected with ArgumentException before any request or
        /// timing happens.
        /// </summary>
        public async Task<Search.PackEcuadorPROJUDDto[]> GetPackEcuadorPROJUDAsync(string identificacion)
        {
            // Whitespace-only input such as "  " is rejected the same way as null or empty.
            if (string.IsNullOrWhiteSpace(identificacion))
            {
                throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + ": identificacion");
            }

            // Kept outside the try so failure details can carry the body read so far; it stays
            // null if the failure came before reading.
            string src = GetType().FullName + "." + nameof(GetPackEcuadorPROJUDAsync), responseContent = null;

            try
            {
                var stw = new Stopwatch();
                stw.Start();

                // setup request
                var uriString = _settings.BaseUri?.Trim().TrimEnd('/');
                // Escaping keeps reserved characters in the identification from altering the
                // query. Trimming the trailing slash first keeps the path free of "/?".
                uriString = uriString + "?identificacion=" + Uri.EscapeDataString(identificacion);

                // Only the base URI is logged, without the query string, so the identification
                // does not reach the log.
                _logger.Info("ServiceRequest -> " + _settings.BaseUri?.Trim().TrimEnd('/'));

                // An empty or malformed BaseUri throws in the Uri constructor and ends up as a
                // 500.
                var request = new HttpRequestMessage(HttpMethod.Get, new Uri(uriString));
                request.Headers.Add(UserAgentHeader, _userAgent);
                request.Headers.Add("x-api-key", "YOUR_API_KEY");

                // Preparation time covers trimming, URI building, logging and header setup.
                stw.Stop();
                PreparationDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                // Reset is needed because Stopwatch accumulates across Start calls; without it the
                // gateway figure would include preparation time.
                stw.Reset();
                stw.Start();

                // Gateway time covers send until headers; the body read and deserialization are
                // timed separately afterwards.
                using (var client = new HttpClient())
                using (var response = await client.SendAsync(request))
                {
                    // Stopped as soon as headers arrive and before any status check, so
                    // GatewayDuration is raised for error statuses too.
                    stw.Stop();
                    GatewayDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                    // 404 and 400 map to localized registry-specific messages; every other non-200
                    // status goes to the generic error below.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        throw new StatusCodeException(
                            new Error { Code = "NotFound", Target = Target, Message = L("Ldi.SearchEngine.NotFoundECUPROJUD") },
                            (int)HttpStatusCode.NotFound, src);
                    }

                    if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        throw new StatusCodeException(
                            new Error { Code = "BadRequest", Target = Target, Message = L("Ldi.SearchEngine.BadRequestECUPROJUD") },
                            (int)HttpStatusCode.BadRequest, src);
                    }

                    // Reached for any status other than 200, 404 and 400, such as 204 or 503; that
                    // status code is passed through unchanged with the raw body attached as a
                    // detail.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        // The body is read inside the using block, before the response is
                        // disposed.
                        var error = new Error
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
                                    Message = await response.Content.ReadAsStringAsync()
                                }
                            }
                        };

                        throw new StatusCodeException(error, (int)response.StatusCode, src);
                    }

                    // Restarting here keeps the status checks above out of both the gateway and
                    // the processing figures.
                    stw.Reset();
                    stw.Start();

                    // The body is read only after a 200, so responseContent is non-null in the
                    // catch blocks only when the failure came during or after deserialization.
                    responseContent = await response.Content.ReadAsStringAsync();
                    // A JSON "null" body yields a null array, and it is returned as is.
                    var persons = JsonConvert.DeserializeObject<Search.PackEcuadorPROJUDDto[]>(responseContent);

                    stw.Stop();
                    ProcessDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                    // A successful call has raised all three events by this point.
                    return persons;
                }
            }
            catch (StatusCodeException)
            {
                // Without this clause the general catch below would rewrap the status errors
                // thrown above into a 500.
                throw;
            }
            catch (JsonException je)
            {
                // Maps to 502 because the upstream answered 200 but with a body that could not be
                // parsed; the body itself is attached beside the parser message.
                var error = new Error
                {
                    Code = "InvalidSearchEngineResponse",
                    Target = Target,
                    Message = L("Ldi.SearchEngine.InvalidResponse"),
                    Details = new ErrorCollection
                    {
                        new Error
                        {
                            Code = "JsonException",
                            Target = Target,
                            Message = je.Message
                        },
                        new Error
                        {
                            Code = "ResponseContent",
                            Target = Target,
                            Message = responseContent
                        }
                    }
                };

                throw new StatusCodeException(error, (int)HttpStatusCode.BadGateway, src);
            }
            catch (Exception e)
            {
                // Everything else, such as a malformed BaseUri or a network error from SendAsync,
                // becomes a 500; responseContent is normally still null here.
                var error = new Error
                {
                    Code = "InternalServerError",
                    Target = Target,
                    Message = L("Ldi.InternalServerError"),
                    Details = new ErrorCollection
                    {
                        new Error
                        {
                            // The exception's type name becomes the detail code so the kind of
                            // failure survives the wrapping.
                            Code = e.GetType().FullName,
                            Target = Target,
                            Message = e.Message
                        },
                        new Error
                        {
                            Code = "ResponseContent",
                            Target = Target,
                            Message = responseContent
                        }
                    }
                };

                // Only the caught exception's type name and message are carried forward, inside
                // the details.
                throw new StatusCodeException(error, (int)HttpStatusCode.InternalServerError, src);
            }
        }
    }
}
