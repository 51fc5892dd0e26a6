/*
 * Looks up a person in an external HTTP source by document type, identification number and sex,
 * and returns the JSON array it answers with as PackArgentinaDCDto items. The public method checks
 * the three inputs and builds a GET URL with a query string from the configured base address. It
 * sends the request with a fresh HttpClient and maps the HTTP status either to deserialized data
 * or to a StatusCodeException. Three timing events fire in order (request preparation, gateway
 * round trip, body reading with deserialization), each only if its stage finishes. Apart from a
 * blank argument, which throws ArgumentException, every failure reaches the caller as a
 * StatusCodeException with an HTTP status code.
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
    /// Servicio para buscar Pack Argentina en DC
    /// </summary>
    internal sealed class PackArgentinaDCSearchService
    {
        /// <summary>
        /// Recorded as the Target of every Error built below, so a caller can tell which search
        /// source produced it.
        /// </summary>
        private const string Target = nameof(PackArgentinaDCSearchService);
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
        /// Construye una instancia de <seealso cref="PackArgentinaDCSearchService"/>
        /// </summary>
        /// <param name="logger">Logger</param>
        /// <param name="localizationManager">Manejador de idiomas de ABP</param>
        /// <param name="settings">Configuración de la fuente externa para la búsqueda de antecedentes.</param>
        public PackArgentinaDCSearchService(ILogger logger, ILocalizationManager localizationManager, ExternalServiceEndpoint settings)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _lm = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // Computed once as "<full type name>/<assembly version>" and sent as the User-Agent on
            // every request.
            _userAgent = $"{GetType().FullName}/{GetType().Assembly.GetName().Version}";
        }

        /// <summary>
        /// Resolves a key from the "Ldi" localization source; every user-facing error message in
        /// this class goes through it.
        /// </summary>
        private string L(string name)
        {
            return _lm.GetString("Ldi", name);
        }


        /// <summary>
        /// Obtiene si una persona figura en Pack Argentina DC
        /// </summary>
        /// <param name="tipo_documento">Tipo de Identificación</param>
        /// <param name="identificacion">Identificación</param>
        /// <param name="sexo">Sexo</param>
        /// <returns>Lista de DC con Identificación</returns>
        public async Task<PackArgentinaDCDto[]> GetPackArgentinaDCAsync(string tipo_documento, string identificacion, string sexo)
        {
            // Validation runs before the try block, so a blank argument surfaces as a plain
            // ArgumentException and is not wrapped into a StatusCodeException. Whitespace-only
            // values count as blank.
            if (string.IsNullOrWhiteSpace(tipo_documento))
            {
                throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + ": tipo_documento");
            }
            if (string.IsNullOrWhiteSpace(identificacion))
            {
                throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + ": identificacion");
            }
            if (string.IsNullOrWhiteSpace(sexo))
            {
                throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + ": sexo");
            }
            // The "Namespace.Type.Method" string passed as the source of every StatusCodeException
            // thrown below.
            var src = GetType().FullName + '.' + nameof(GetPackArgentinaDCAsync);
            // Declared outside the try so the catch blocks can attach the raw body to their error
            // details. It stays null when the failure happens before the body is read, as on a
            // connection error.
            string responseContent = null;
            try
            {
                var stw = new Stopwatch();
                stw.Start();
                // Trimming spaces and one or more trailing '/' lets the query attach straight to
                // the path: a base ending in "/dc/ " becomes ".../dc?tipo_documento=...". If
                // BaseUri is null the string starts as null and the result is the relative
                // "?tipo_documento=...". new Uri rejects that, and the general catch turns it into
                // a 500.
                string uri = _settings.BaseUri?.Trim().TrimEnd('/');
                // Each value is percent-escaped, so "12 345" is sent as "12%20345" and a '&'
                // inside a value cannot start a new parameter.
                uri += "?tipo_documento=" + Uri.EscapeDataString(tipo_documento);
                uri += "&identificacion=" + Uri.EscapeDataString(identificacion);
                uri += "&sexo=" + Uri.EscapeDataString(sexo);
                // Only the base address is logged, so the person's identifiers in the query stay
                // out of the log.
                _logger.Info($"ServiceRequest -> {_settings.BaseUri?.Trim().TrimEnd('/')}");
                var req = new HttpRequestMessage(HttpMethod.Get, new Uri(uri));
                req.Headers.Add(UserAgentHeader, _userAgent);
                req.Headers.Add("x-api-key", "YOUR_API_KEY");
                stw.Stop();
                // Preparation time covers only URL building and header setup.
                PreparationDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));
                stw.Reset();
                stw.Start();
                // A new client is created and disposed on each call. The gateway timing runs until
                // SendAsync returns the response.
                using (var client = new HttpClient())
                using (var response = await client.SendAsync(req))
                {
                    stw.Stop();
                    GatewayDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));
                    // 404 and 400 get their own localized messages. Any status other than 200,
                    // including other 2xx codes such as 204, is reported as an unsuccessful
                    // response that keeps the reason phrase, the body and the original status
                    // code.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        throw new StatusCodeException(new Error { Code = "NotFound", Target = Target, Message = L("Ldi.SearchEngine.NotFoundArgentinaDC") }, (int)HttpStatusCode.NotFound, src);
                    }
                    else if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        throw new StatusCodeException(new Error { Code = "BadRequest", Target = Target, Message = L("Ldi.SearchEngine.BadRequestArgentinaDC") }, (int)HttpStatusCode.BadRequest, src);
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
                    // This last timing covers only reading and deserializing the body, not the
                    // whole call.
                    stw.Reset();
                    stw.Start();
                    responseContent = await response.Content.ReadAsStringAsync();
                    // The body must be a JSON array. A body holding the literal null yields null,
                    // which is returned as is. Malformed JSON or a non-array shape raises a
                    // JsonException, handled below.
                    var data = JsonConvert.DeserializeObject<PackArgentinaDCDto[]>(responseContent);
                    stw.Stop();
                    ProcessDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));
                    return data;
                }
            }
            catch (StatusCodeException)
            {
                // Passes the status errors built above through unchanged. Without this clause the
                // general catch would rewrap them as 500.
                throw;
            }
            catch (JsonException jEx)
            {
                // An unreadable body is reported as 502 Bad Gateway, with the parser message and
                // the raw body as details. This clause must come before the general one, since
                // JsonException derives from Exception.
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
                // Anything else, such as network failures, timeouts or an invalid URI, becomes a
                // 500. It records the exception type, its message and whatever body was read,
                // which is null if none was.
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
