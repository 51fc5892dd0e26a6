/*
 * Fetches a whole list from an external endpoint with a parameterless HTTP GET and deserializes
 * the JSON array into DTOs. The work is timed in three phases (request setup, gateway round trip,
 * read and deserialize), and each completed phase raises its event with elapsed milliseconds.
 * Failures inside the try always leave as StatusCodeException. 404 and 400 get localized messages,
 * other non-200 statuses carry the reason phrase and body, bad JSON maps to 502, and anything else
 * maps to 500.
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
    sealed class PackEcuadorGAFISearchService
    {
        /// <summary>
        /// Tags every Error built here so callers can tell which search engine failed.
        /// </summary>
        private const string Target = "PackEcuadorGAFISearchService";
        private const string UserAgentHeader = "User-Agent";

        private readonly ILogger _logger;
        private readonly ILocalizationManager _lm;
        private readonly ExternalServiceEndpoint _settings;
        private readonly string _userAgent;

        /// <summary>
        /// A phase that throws raises no event, and later phases never start.
        /// </summary>
        public event StopwatchEventHandler PreparationDuration;
        public event StopwatchEventHandler GatewayDuration;
        public event StopwatchEventHandler ProcessDuration;

        /// <summary>
        /// Error messages are resolved from the "Ldi" localization source.
        /// </summary>
        private string L(string name) => _lm.GetString("Ldi", name);

        public PackEcuadorGAFISearchService(
            ILogger logger,
            ILocalizationManager localizationManager,
            ExternalServiceEndpoint settings)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _lm = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // Computed once per instance as type full name, a slash and assembly version.
            _userAgent = string.Format("{0}/{1}", GetType().FullName, GetType().Assembly.GetName().Version);
        }

        public async Task<Search.PackEcuadorGAFIDto[]> GetPackEcuadorGAFIAsync()
        {
            // responseContent is declared outside the try so the catch blocks can attach it. It is
            // assigned only on the 200 path.
            string src = GetType().FullName + "." + nameof(GetPackEcuadorGAFIAsync), responseContent = null;

            try
            {
                var stw = new Stopwatch();
                stw.Start();

                // setup request
                var uriString = _settings.BaseUri?.Trim().TrimEnd('/');

                // The request has no query, so the full request URI is what gets logged.
                _logger.Info("ServiceRequest -> " + uriString);

                // The trimmed BaseUri is used as the whole address. If BaseUri is null, new
                // Uri(null) throws ArgumentNullException, which the general handler turns into a
                // 500.
                var request = new HttpRequestMessage(HttpMethod.Get, new Uri(uriString));
                request.Headers.Add(UserAgentHeader, _userAgent);
                request.Headers.Add("x-api-key", "YOUR_API_KEY");

                stw.Stop();
                // PreparationDuration covers only URI and header setup.
                PreparationDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                stw.Reset();
                stw.Start();

                // Disposing client and response here is safe because each body read happens inside
                // these blocks.
                using (var client = new HttpClient())
                using (var response = await client.SendAsync(request))
                {
                    stw.Stop();
                    // The default completion option buffers the full body during SendAsync, so
                    // this duration includes the download.
                    GatewayDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                    // Only 404 and 400 get dedicated localized errors. An upstream 502 goes
                    // through the generic branch below and keeps status 502 with its reason phrase
                    // and body.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        throw new StatusCodeException(
                            new Error { Code = "NotFound", Target = Target, Message = L("Ldi.SearchEngine.NotFoundECUGAFI") },
                            (int)HttpStatusCode.NotFound, src);
                    }

                    if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        throw new StatusCodeException(
                            new Error { Code = "BadRequest", Target = Target, Message = L("Ldi.SearchEngine.BadRequestECUGAFI") },
                            (int)HttpStatusCode.BadRequest, src);
                    }

                    // Any other non-200 code, including other 2xx codes, is passed through with
                    // the raw body as a detail.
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

                    // ProcessDuration spans reading the buffered body and deserializing the array.
                    stw.Reset();
                    stw.Start();

                    responseContent = await response.Content.ReadAsStringAsync();
                    // A body of "[]" yields an empty array, while "null" or an empty body yields
                    // null. Callers must handle both.
                    var persons = JsonConvert.DeserializeObject<Search.PackEcuadorGAFIDto[]>(responseContent);

                    stw.Stop();
                    ProcessDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                    return persons;
                }
            }
            catch (StatusCodeException)
            {
                // Rethrown as-is so the errors mapped above keep their codes instead of becoming
                // 500.
                throw;
            }
            catch (JsonException je)
            {
                // A JSON body that is not an array of the expected shape ends here and is reported
                // as 502, with the parser message and raw body attached.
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
                // Transport errors, timeouts and URI errors become 500, with the exception's type
                // name as the detail code.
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
