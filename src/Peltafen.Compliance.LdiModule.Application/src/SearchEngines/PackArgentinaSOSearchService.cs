/*
 * Looks up a person in an external HTTP source by identification number alone and returns the JSON
 * array it answers with as PackArgentinaSODto items. The escaped identifier is appended directly
 * to the configured base address as part of the path, and the request is sent by GET with a fresh
 * HttpClient. The HTTP status is then mapped to deserialized data or to a StatusCodeException.
 * Timing events fire in order for preparation, the gateway round trip, and body reading with
 * deserialization, each only when its stage completes. Apart from a blank identifier, every
 * failure reaches the caller as a StatusCodeException with an HTTP status code.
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
    /// <summary>
    /// Servicio para buscar Pack Argentina en SO
    /// </summary>
    internal sealed class PackArgentinaSOSearchService
    {
        /// <summary>
        /// Recorded as the Target of every Error below, so failures name this search source.
        /// </summary>
        private const string Target = nameof(PackArgentinaSOSearchService);
        private const string UserAgentHeader = "User-Agent";
        private readonly ILogger _logger;
        private readonly ILocalizationManager _lm;
        private readonly ExternalServiceEndpoint _settings;
        private readonly string _userAgent;

        /// <summary>
        /// Evento que notifica sobre la duración de la preparación de datos
        /// </summary>
        public event StopwatchEventHandler PreparationDuration;
        /// <summary>
        /// Evento que notifica sobre la duración para obtener la respuesta de la puerta de enlace
        /// </summary>
        public event StopwatchEventHandler GatewayDuration;
        /// <summary>
        /// Evento que notifica sobre la duración total del proceso de búsqueda
        /// </summary>
        public event StopwatchEventHandler ProcessDuration;

        /// <summary>
        /// Construye una instancia de <seealso cref="PackArgentinaSOSearchService"/>
        /// </summary>
        /// <param name="logger">Logger</param>
        /// <param name="localizationManager">Manejador de idiomas de ABP</param>
        /// <param name="settings">Configuración de la fuente externa para la búsqueda de antecedentes.</param>
        public PackArgentinaSOSearchService(ILogger logger, ILocalizationManager localizationManager, ExternalServiceEndpoint settings)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _lm = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // Computed once as "<full type name>/<assembly version>" and reused as the User-Agent
            // of each request.
            _userAgent = $"{GetType().FullName}/{GetType().Assembly.GetName().Version}";
        }

        /// <summary>
        /// Looks up a key in the "Ldi" localization source for the error messages thrown by this
        /// class.
        /// </summary>
        private string L(string name)
        {
            return _lm.GetString("Ldi", name);
        }


        /// <summary>
        /// Obtiene si una persona es Pack argentina SO
        /// </summary>
        /// <param name="identificacion">Identificación</param>
        /// <returns>Lista de SO con Identificación</returns>
        public async Task<PackArgentinaSODto[]> GetPackArgentinaSOAsync(string identificacion)
        {
            // Checked outside the try, so a null, empty or whitespace identifier throws
            // ArgumentException directly instead of a StatusCodeException.
            if (string.IsNullOrWhiteSpace(identificacion))
            {
                throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + ": identificacion");
            }
            // The "Namespace.Type.Method" string given as the source of each StatusCodeException
            // below.
            var src = GetType().FullName + '.' + nameof(GetPackArgentinaSOAsync);
            // Kept outside the try so the catch blocks can report the raw body. It remains null if
            // the failure comes before the body is read.
            string responseContent = null;
            try
            {
                var stw = new Stopwatch();
                stw.Start();
                // Only surrounding spaces are trimmed, and a trailing '/' is kept, because the
                // identifier is appended right after the base. The configured value must therefore
                // end where the identifier belongs: a base ending in "/so/" plus "123" gives
                // ".../so/123". A null BaseUri leaves just the identifier, which new Uri rejects,
                // so the general catch returns a 500.
                string uri = _settings.BaseUri?.Trim();
                // Escaping keeps the value to a single path segment: a '/' in it becomes "%2F" and
                // cannot add segments.
                uri += Uri.EscapeDataString(identificacion);
                // Logs the base address only, leaving the identifier out.
                _logger.Info($"ServiceRequest -> {_settings.BaseUri?.Trim()}");
                var req = new HttpRequestMessage(HttpMethod.Get, new Uri(uri));
                req.Headers.Add(UserAgentHeader, _userAgent);
                req.Headers.Add("x-api-key", "YOUR_API_KEY");
                stw.Stop();
                PreparationDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));
                stw.Reset();
                stw.Start();
                // A client is created and disposed per call. The gateway timing stops once
                // SendAsync yields the response.
                using (var client = new HttpClient())
                using (var response = await client.SendAsync(req))
                {
                    stw.Stop();
                    GatewayDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));
                    // 404 and 400 map to localized messages. Every other non-200 status, 2xx ones
                    // included, keeps its own code and reports the reason phrase and body.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        throw new StatusCodeException(new Error { Code = "NotFound", Target = Target, Message = L("Ldi.SearchEngine.NotFoundArgentinaSO") }, (int)HttpStatusCode.NotFound, src);
                    }
                    else if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        throw new StatusCodeException(new Error { Code = "BadRequest", Target = Target, Message = L("Ldi.SearchEngine.BadRequestArgentinaSO") }, (int)HttpStatusCode.BadRequest, src);
                    }
                    else if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new StatusCodeException(new Error
                        {
                            Code = "UnsuccessfullSearchEngineResponse",
                            Target = Target,
                            Message = response.ReasonPhrase,
                            Details = new ErrorCollection
                            {
                                new Error
                                {
                                    Code = "ResponseContent", Target = Target,
                                    Message = await response.Content.ReadAsStringAsync()
                                }
                            }
                        }, (int)response.StatusCode, src);
                    }
                    // Times only the body read and deserialization.
                    stw.Reset();
                    stw.Start();
                    responseContent = await response.Content.ReadAsStringAsync();
                    // Expects a JSON array. A literal null body returns null, and anything
                    // unparsable throws JsonException.
                    var data = JsonConvert.DeserializeObject<PackArgentinaSODto[]>(responseContent);
                    stw.Stop();
                    ProcessDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));
                    return data;
                }
            }
            catch (StatusCodeException)
            {
                // Lets the errors built above through as they are, so the general catch does not
                // turn them into 500s.
                throw;
            }
            catch (JsonException jEx)
            {
                // Bad JSON is a 502 Bad Gateway carrying the parser message and raw body. It must
                // precede the Exception clause.
                throw new StatusCodeException(new Error
                {
                    Code = "InvalidSearchEngineResponse",
                    Target = Target,
                    Message = L("Ldi.SearchEngine.InvalidResponse"),
                    Details = new ErrorCollection
                    {
                        new Error { Code = nameof(JsonException), Target = Target, Message = jEx.Message },
                        new Error { Code = "ResponseContent", Target = Target, Message = responseContent }
                    }
                }, (int)HttpStatusCode.BadGateway, src);
            }
            catch (Exception ex)
            {
                // Any other exception, such as a network error, timeout or invalid URI, becomes a
                // 500 carrying the exception type, its message and the body if one was read.
                throw new StatusCodeException(new Error
                {
                    Code = "InternalServerError",
                    Target = Target,
                    Message = L("Ldi.InternalServerError"),
                    Details = new ErrorCollection
                    {
                        new Error { Code = ex.GetType().FullName, Target = Target, Message = ex.Message },
                        new Error { Code = "ResponseContent", Target = Target, Message = responseContent }
                    }
                }, (int)HttpStatusCode.InternalServerError, src);
            }
        }
    }
}
