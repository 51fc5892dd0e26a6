/*
 * Fetches additional information for one code and source. It POSTs form-encoded credentials plus
 * both values to a configured endpoint, then deserializes the JSON reply into a
 * MoreInformationDto. GetMoreInformationAsync times three phases separately (preparation, the HTTP
 * round trip, and reading plus deserialization) and raises one event per phase. A 404 reply yields
 * null, so callers must handle a missing result. Other non-200 replies and unreadable JSON become
 * a StatusCodeException with 502, and any other failure becomes 500.
 */
using Abp.Localization;
using Castle.Core.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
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
    internal sealed class MoreInformationSearchService
    {
        private const string Target = "MoreInformationSearchService";
        private const string UserAgentHeader = "User-Agent";

        private readonly ILogger _logger;
        private readonly ILocalizationManager _lm;
        private readonly ExternalServiceEndpoint _settings;
        private readonly string _userAgent;

        public MoreInformationSearchService(ILogger logger, ILocalizationManager localizationManager, ExternalServiceEndpoint settings)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _lm = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // Sent on every request as the User-Agent value, computed once from the type's full
            // name and its assembly version.
            _userAgent = $"{GetType().FullName}/{GetType().Assembly.GetName().Version}";
        }

        /// <summary>
        /// Subscribers get the milliseconds of one phase each. The stopwatch is reset between
        /// phases, and a phase cut short by an exception raises no event.
        /// </summary>
        public event StopwatchEventHandler PreparationDuration, GatewayDuration, ProcessDuration;

        private string L(string name) => _lm.GetString("Ldi", name);

        public async Task<MoreInformationDto> GetMoreInformationAsync(string codigo, string fuente)
        {
            // Both arguments are required. Blank values fail here, outside the try, so the caller
            // gets a plain ArgumentException.
            if (string.IsNullOrWhiteSpace(codigo)) throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + ": codigo");
            if (string.IsNullOrWhiteSpace(fuente)) throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + ": fuente");
            string src = GetType().FullName + ".GetMoreInformationAsync";
            string responseContent = null;
            try
            {
                Stopwatch stw = new Stopwatch();
                stw.Start();

                // Spaces and trailing slashes are trimmed. Nothing is appended because all
                // parameters travel in the request body.
                string url = _settings.BaseUri?.Trim().TrimEnd('/');
                // The logged address carries no parameters, so the form values, including usuario
                // and clave, are not written to the log.
                _logger.Info("ServiceRequest -> " + url);

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, new Uri(url));
                request.Headers.Add(UserAgentHeader, _userAgent); // para que el api_gateway entienda que la petición es hecha por el sistema
                // The body carries the configured user name and password as "usuario" and "clave"
                // next to the two lookup values. FormUrlEncodedContent encodes each pair as
                // key=value, joined by &.
                request.Content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("usuario", _settings.UserName),
                    new KeyValuePair<string, string>("clave", _settings.Password),
                    new KeyValuePair<string, string>("codigo", codigo),
                    new KeyValuePair<string, string>("fuente", fuente),
                });

                stw.Stop();
                PreparationDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));
                stw.Reset();
                stw.Start();
                using (HttpClient client = new HttpClient())
                {
                    using (HttpResponseMessage response = await client.SendAsync(request))
                    {
                        stw.Stop();
                        GatewayDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                        // Not found is a normal outcome here: the method returns null instead of
                        // throwing.
                        if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            return null;
                        }

                        // Every other non-200 status reaches the caller as 502. The upstream
                        // status and body are kept as details rather than passed through.
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            Error err = new Error()
                            {
                                Code = "UnsuccessfullSearchEngineResponse",
                                Target = Target,
                                Message = response.ReasonPhrase,
                                Details = new ErrorCollection
                                {
                                    new Error(){ Code = "ServiceStatusCode", Target = Target, Message = Convert.ToString(response.StatusCode)},
                                    new Error(){ Code = "ResponseContent", Target = Target, Message = await response.Content.ReadAsStringAsync() }
                                }
                            };
                            throw new StatusCodeException(err, statusCode: 502, source: src);
                        }

                        stw.Reset();
                        stw.Start();

                        responseContent = await response.Content.ReadAsStringAsync();
                        // A body of literally "null" deserializes to null, which is returned just
                        // like the 404 case.
                        MoreInformationDto result = JsonConvert.DeserializeObject<MoreInformationDto>(responseContent);
                        stw.Stop();
                        ProcessDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                        return result;
                    }
                }
            }
            catch (StatusCodeException)
            {
                // Keeps the 502 built above from being rewrapped as a 500 by the general catch
                // below.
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
                // Transport failures, timeouts and other unexpected errors end here.
                // responseContent is null if the body had not yet been read.
                throw new StatusCodeException(err, statusCode: 500, source: src);
            }
        }
    }
}
