/*
 * Queries an external endpoint over HTTP GET for one identification value and turns the JSON reply
 * into a single DTO. The call runs in three timed phases: building the request, the gateway round
 * trip, then reading and deserializing. Each phase raises its duration event only when it
 * finishes, so subscribers must attach before calling. Every failure inside the try leaves the
 * method as a StatusCodeException. Known HTTP statuses map to localized errors, malformed JSON
 * becomes 502, and any other exception becomes 500 carrying the exception type.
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
    sealed class PackEcuadorANTPENSearchService
    {
        /// <summary>
        /// Tags every Error built here, so a caller receiving a StatusCodeException can tell which
        /// search engine produced it.
        /// </summary>
        private const string Target = "PackEcuadorANTPENSearchService";
        private const string UserAgentHeader = "User-Agent";

        private readonly ILogger _logger;
        private readonly ILocalizationManager _lm;
        private readonly ExternalServiceEndpoint _settings;
        private readonly string _userAgent;

        /// <summary>
        /// A phase that throws raises no event, and the phases after it never start, so a failed
        /// call reports fewer durations than a successful one.
        /// </summary>
        public event StopwatchEventHandler PreparationDuration;
        public event StopwatchEventHandler GatewayDuration;
        public event StopwatchEventHandler ProcessDuration;

        /// <summary>
        /// All user-facing error messages are resolved from the "Ldi" localization source through
        /// this helper.
        /// </summary>
        private string L(string name) => _lm.GetString("Ldi", name);

        public PackEcuadorANTPENSearchService(
            ILogger logger,
            ILocalizationManager localizationManager,
            ExternalServiceEndpoint settings)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _lm = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _userAgent = string.Format("{0}/{1}", GetType().FullName, GetType().Assembly.GetName().Version);
        }

        public async Task<Search.PackEcuadorANTPENDto> GetPackEcuadorANTPENAsync(string identificacion)
        {
            // This check runs before the try block, so the ArgumentException reaches the caller
            // unwrapped and no timing event fires.
            if (string.IsNullOrWhiteSpace(identificacion))
            {
                throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + ": identificacion");
            }

            // responseContent lives outside the try so the catch blocks can attach the body. It is
            // set only on the 200 path, so failures before that read report it as null.
            string src = GetType().FullName + "." + nameof(GetPackEcuadorANTPENAsync), responseContent = null;

            try
            {
                var stw = new Stopwatch();
                stw.Start();

                // setup request
                var uriString = _settings.BaseUri?.Trim().TrimEnd('/');
                // BaseUri is trimmed and stripped of trailing slashes before the escaped query is
                // appended. With BaseUri "…/lookup/ " and identification "A B", the result is
                // "…/lookup?identificacion=A%20B". A null BaseUri leaves a bare query string,
                // which new Uri rejects as not absolute, so the call ends in the 500 handler.
                uriString = uriString + "?identificacion=" + Uri.EscapeDataString(identificacion);

                // Only the base address is logged, so the identification value never appears in
                // the log.
                _logger.Info("ServiceRequest -> " + _settings.BaseUri?.Trim().TrimEnd('/'));

                var request = new HttpRequestMessage(HttpMethod.Get, new Uri(uriString));
                request.Headers.Add(UserAgentHeader, _userAgent);
                request.Headers.Add("x-api-key", "YOUR_API_KEY");

                stw.Stop();
                // PreparationDuration covers only URI building and header setup.
                PreparationDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                stw.Reset();
                stw.Start();

                // The using blocks dispose the client and response on both return and throw. Every
                // read of the body happens inside them.
                using (var client = new HttpClient())
                using (var response = await client.SendAsync(request))
                {
                    stw.Stop();
                    // With the default completion option, SendAsync buffers the whole body, so
                    // this time includes downloading the content, not just receiving headers.
                    GatewayDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                    // 404, 400 and 502 are tested before the generic non-200 branch so each gets
                    // its own error code and localized message, while the status passed on matches
                    // the one received.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        throw new StatusCodeException(
                            new Error { Code = "NotFound", Target = Target, Message = L("Ldi.SearchEngine.NotFoundECUANTPEN") },
                            (int)HttpStatusCode.NotFound, src);
                    }

                    if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        throw new StatusCodeException(
                            new Error { Code = "BadRequest", Target = Target, Message = L("Ldi.SearchEngine.BadRequestECUANTPEN") },
                            (int)HttpStatusCode.BadRequest, src);
                    }

                    if (response.StatusCode == HttpStatusCode.BadGateway)
                    {
                        throw new StatusCodeException(
                            new Error { Code = "BadGateway", Target = Target, Message = L("Ldi.SearchEngine.BadRequestECUANTPEN") },
                            (int)HttpStatusCode.BadGateway, src);
                    }

                    // Any other non-200 status, including other 2xx codes such as 204, is wrapped
                    // with the reason phrase and the raw body and keeps its original status code.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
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

                    // ProcessDuration spans reading the already buffered body and deserializing
                    // it.
                    stw.Reset();
                    stw.Start();

                    responseContent = await response.Content.ReadAsStringAsync();
                    // A body of "null" or an empty body deserializes to null, and that null is
                    // returned without error.
                    var packEcuadorANTPENDto = JsonConvert.DeserializeObject<Search.PackEcuadorANTPENDto>(responseContent);

                    stw.Stop();
                    ProcessDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                    return packEcuadorANTPENDto;
                }
            }
            catch (StatusCodeException)
            {
                // Rethrown unchanged so the errors mapped above are not rewrapped as 500 by the
                // general handler below.
                throw;
            }
            catch (JsonException je)
            {
                // Unparseable or shape-mismatched JSON is reported as 502 because the upstream
                // reply was bad. The parser message and the raw body are attached as details.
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
                // Network failures, timeouts and URI errors land here as 500. responseContent is
                // non-null only if the failure happened after the body was read.
                var error = new Error
                {
                    Code = "InternalServerError",
                    Target = Target,
                    Message = L("Ldi.InternalServerError"),
                    Details = new ErrorCollection
                    {
                        new Error
                        {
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

                throw new StatusCodeException(error, (int)HttpStatusCode.InternalServerError, src);
            }
        }
    }
}
