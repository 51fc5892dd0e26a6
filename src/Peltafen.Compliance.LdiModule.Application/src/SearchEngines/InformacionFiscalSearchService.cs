/*
 * Looks up tax information for one identifier by sending a GET request to a configured HTTP
 * endpoint and deserializing the JSON body into an InformacionFiscalDto. GetInformacionFiscalAsync
 * times three phases (building the request, the HTTP round trip, and reading plus deserializing
 * the body) and reports each through its own event. Failures inside the call leave as a
 * StatusCodeException carrying an Error targeted at this class. A 404 stays 404, other non-200
 * statuses keep their code, unreadable JSON becomes 502 and anything else becomes 500.
 */
using Abp.Localization;
using Castle.Core.Logging;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.LdiModule.Search;
using Peltafen.Compliance.SettingsModels;

namespace Peltafen.Compliance.LdiModule.SearchEngines
{
    internal sealed class InformacionFiscalSearchService
    {
        private const string Target = "InformacionFiscalSearchService";
        private const string UserAgentHeader = "User-Agent";

        private readonly ILogger _logger;
        private readonly ILocalizationManager _lm;
        private readonly ExternalServiceEndpoint _settings;
        /// <summary>
        /// Built once per instance from the full type name and the assembly version, joined by a
        /// slash, and sent with every request.
        /// </summary>
        private readonly string _userAgent;

        public InformacionFiscalSearchService(ILogger logger, ILocalizationManager localizationManager, ExternalServiceEndpoint settings)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _lm = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _userAgent = $"{GetType().FullName}/{GetType().Assembly.GetName().Version}";
        }

        /// <summary>
        /// Each event receives the elapsed milliseconds of one phase. With no subscribers the
        /// null-conditional invoke does nothing, and no event fires for a phase that ends in an
        /// exception.
        /// </summary>
        public event StopwatchEventHandler PreparationDuration, GatewayDuration, ProcessDuration;

        private string L(string name) => _lm.GetString("Ldi", name);

        public async Task<InformacionFiscalDto> GetInformacionFiscalAsync(string idTributaria)
        {
            // This check sits outside the try block, so the ArgumentException reaches the caller
            // as is rather than being wrapped as a 500.
            if (string.IsNullOrWhiteSpace(idTributaria)) throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + ": idTributaria");
            string src = GetType().FullName + ".GetInformacionFiscalAsync";
            string responseContent = null;
            try
            {
                Stopwatch stw = new Stopwatch();
                stw.Start();

                // Surrounding spaces and trailing slashes are removed before the query is
                // appended, so a base ending in "/" does not produce "/?nro=". The identifier is
                // escaped, so a space becomes %20.
                string url = _settings.BaseUri?.Trim().TrimEnd('/');
                url = url + "?nro=" + System.Uri.EscapeDataString(idTributaria);
                _logger.Info("ServiceRequest -> " + _settings.BaseUri?.Trim().TrimEnd('/'));

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, new Uri(url));
                request.Headers.Add(UserAgentHeader, _userAgent); // para que el api_gateway entienda que la petición es hecha por el sistema

                stw.Stop();
                PreparationDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));
                // Reset before restarting so the gateway figure covers only SendAsync, not the
                // preparation time.
                stw.Reset();
                stw.Start();
                using (HttpClient client = new HttpClient())
                {
                    using (HttpResponseMessage response = await client.SendAsync(request))
                    {
                        stw.Stop();
                        GatewayDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                        // A 404 is reported as a not-found error with a localized message, not as
                        // an empty result.
                        if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            throw new StatusCodeException(new Error()
                            {
                                Code = "NotFound",
                                Target = Target,
                                Message = L("Ldi.SearchEngine.NotFound")
                            }, statusCode: 404, source: src);
                        }

                        // Any status other than 200, including other 2xx codes, counts as failure.
                        // The upstream code is passed through and the response body is attached as
                        // a detail.
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            Error err = new Error()
                            {
                                Code = "UnsuccessfullSearchEngineResponse",
                                Target = Target,
                                Message = response.ReasonPhrase,
                                Details = new ErrorCollection
                                {
                                    new Error(){ Code = "ResponseContent", Target = Target, Message = await response.Content.ReadAsStringAsync() }
                                }
                            };
                            throw new StatusCodeException(err, statusCode: (int)response.StatusCode, source: src);
                        }

                        stw.Reset();
                        stw.Start();

                        responseContent = await response.Content.ReadAsStringAsync();
                        InformacionFiscalDto result = JsonConvert.DeserializeObject<InformacionFiscalDto>(responseContent);
                        stw.Stop();
                        ProcessDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                        return result;
                    }
                }
            }
            catch (StatusCodeException)
            {
                // Rethrown unchanged so the errors built above keep their status codes instead of
                // being caught by the general handler and turned into 500.
                throw;
            }
            catch (JsonException jex)
            {
                Error err = new Error()
                {
                    Code = "InvalidSearchEngineResponse",
                    Target = Target,
                    Message = L("Ldi.SearchEngine.InvalidResponse"),
                    Details = new ErrorCollection
                    {
                        new Error(){ Code = "JsonException", Target = Target, Message = jex.Message },
                        new Error(){ Code = "ResponseContent", Target = Target, Message = responseContent },
                    }
                };
                // The raw text that failed to parse goes back to the caller for diagnosis.
                throw new StatusCodeException(err, statusCode: 502, source: src);
            }
            catch (Exception ex)
            {
                Error err = new Error()
                {
                    Code = "InternalServerError",
                    Target = Target,
                    Message = L("Ldi.InternalServerError"),
                    Details = new ErrorCollection
                    {
                        new Error(){ Code = ex.GetType().FullName, Target = Target, Message = ex.Message },
                        new Error(){ Code = "ResponseContent", Target = Target, Message = responseContent },
                    }
                };
                // Network errors, timeouts and anything else land here. responseContent is still
                // null if the failure came before the body was read.
                throw new StatusCodeException(err, statusCode: 500, source: src);
            }
        }
    }
}
