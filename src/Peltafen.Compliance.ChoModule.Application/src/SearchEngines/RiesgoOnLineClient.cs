/*
 * Queries a remote people-search service over HTTP and turns its JSON reply into a
 * ROLPersonasResponse. The public method checks the term and page, builds a GET URL carrying the
 * configured credentials and the search term, logs that URL with the password masked, sends it and
 * deserializes the body. Three events report elapsed milliseconds for preparing the request,
 * waiting on the gateway and parsing the reply, in that order. A phase that fails before it ends
 * raises no event. Any failure after the argument checks leaves as a StatusCodeException carrying
 * an Error with nested details.
 */
using Abp.Localization;
using Castle.Core.Logging;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.SettingsModels;

namespace Peltafen.Compliance.ChoModule.SearchEngines
{
    internal sealed class RiesgoOnLineClient
    {
        /// <summary>
        /// On a successful call these are raised in sequence. A non-OK reply raises only the first
        /// two. Handlers run synchronously, inside the call.
        /// </summary>
        public event StopwatchEventHandler PreparationDuration;
        public event StopwatchEventHandler GatewayDuration;
        public event StopwatchEventHandler ProcessDuration;

        /// <summary>
        /// Used as the Target of each Error built here, so every error names this class.
        /// </summary>
        private const string Target = nameof(RiesgoOnLineClient);
        private const string UserAgentHeader = "User-Agent";

        private readonly ILogger _logger;
        private readonly ILocalizationManager _localizationManager;
        private readonly ExternalServiceEndpoint _settings;
        private readonly string _userAgent;

        public RiesgoOnLineClient(ILogger logger, ILocalizationManager localizationManager, ExternalServiceEndpoint settings)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _localizationManager = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // Sent as the User-Agent header: the full class name, a slash, then the assembly
            // version.
            _userAgent = GetType().FullName + "/" + GetType().Assembly.GetName().Version;
        }

        /// <summary>
        /// Looks up message keys in the "Cho" localization source, for the user-facing Error
        /// messages.
        /// </summary>
        private string L(string n) => _localizationManager.GetString("Cho", n);

        /// <summary>
        /// Returns one page of results for the term. The page defaults to 1, and values below 1 are
        /// rejected before any request is made.
        /// </summary>
        public async Task<ROLPersonasResponse> GetPeopleListAsync(string term, int page = 1)
        {
            if (string.IsNullOrWhiteSpace(term))
            {
                throw new ArgumentException($"Argument null or empty: {nameof(term)}");
            }

            if (page < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(page));
            }

            // Recorded as the source in each StatusCodeException thrown below.
            var src = GetType().FullName + "." + nameof(GetPeopleListAsync);

            // Declared outside the try so the catch blocks can attach the raw body. It stays null
            // when the failure happens before the body is read.
            string responseContent = null;

            try
            {
                var stw = new Stopwatch();
                stw.Start();
                // Trailing slashes are trimmed so that a base ending in '/' does not yield
                // "//api/informes".
                var uri = _settings.BaseUri?.Trim()?.TrimEnd('/') + "/api/informes";
                // Credentials travel in the query string. Each value is escaped so characters such
                // as '&' or '=' cannot break the parameter list.
                uri += "?username=" + Uri.EscapeDataString(_settings.UserName!);
                uri += "&password=" + Uri.EscapeDataString(_settings.Password!);
                uri += "&buscar=" + Uri.EscapeDataString(term);

                // Page 1 leaves out pagina entirely, while page 3 appends "&pagina=3".
                if (page > 1)
                {
                    uri += "&pagina=" + Uri.EscapeDataString(Convert.ToString(page));
                }

                // Masks the password value up to the next '&', so "&password=abc&buscar=x" is
                // logged as "&password=***&buscar=x". The escaping above ensures the password
                // itself holds no raw '&'.
                _logger.Info("ROL:ServiceRequest -> " + Regex.Replace(uri, "([?&]password=)[^&]*", "$1***"));

                var request = new HttpRequestMessage(HttpMethod.Get, new Uri(uri));
                request.Headers.Add(UserAgentHeader, _userAgent);

                stw.Stop();
                PreparationDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                stw.Reset();
                stw.Start();
                // Creates a new HttpClient for each call. Both the client and the response are
                // disposed when the block ends, including when an exception is thrown.
                using (var client = new HttpClient())
                using (var response = await client.SendAsync(request))
                {
                    stw.Stop();
                    GatewayDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                    // Only 200 counts as success, so any other code, including other 2xx codes,
                    // becomes a StatusCodeException. It keeps the remote status code and carries
                    // the reason phrase and the reply body.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        var error = new Error()
                        {
                            Code = "UnsuccessfullServiceResponse",
                            Target = Target,
                            Message = response.ReasonPhrase,
                            Details = new ErrorCollection()
                        };

                        error.Details.Add(new Error()
                        {
                            Code = "ResponseContent",
                            Target = Target,
                            Message = await response.Content.ReadAsStringAsync()
                        });

                        throw new StatusCodeException(error, (int)response.StatusCode, src);
                    }

                    stw.Reset();
                    stw.Start();

                    responseContent = await response.Content.ReadAsStringAsync();
                    // Dates in the reply are read with the "yyyy-MM-dd" format.
                    var result = JsonConvert.DeserializeObject<ROLPersonasResponse>(responseContent, new JsonSerializerSettings()
                    {
                        DateFormatString = "yyyy-MM-dd"
                    });

                    stw.Stop();
                    ProcessDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                    return result;
                }
            }
            catch (StatusCodeException)
            {
                throw;
            }
            catch (JsonException ex)
            {
                var error = new Error()
                {
                    Code = "InvalidSearchEngineResponse",
                    Target = Target,
                    Message = L("Cho.Msg.InvalidResponse"),
                    Details = new ErrorCollection()
                };

                error.Details.Add(new Error()
                {
                    Code = "JsonException",
                    Target = Target,
                    Message = ex.Message
                });

                error.Details.Add(new Error()
                {
                    Code = "ResponseContent",
                    Target = Target,
                    Message = responseContent
                });

                throw new StatusCodeException(error, (int)HttpStatusCode.BadGateway, src);
            }
            catch (Exception ex)
            {
                var error = new Error()
                {
                    Code = "InternalServerError",
                    Target = Target,
                    Message = L("Cho.Msg.InternalServerError"),
                    Details = new ErrorCollection()
                };

                error.Details.Add(new Error()
                {
                    Code = ex.GetType().FullName,
                    Target = Target,
                    Message = ex.Message
                });

                error.Details.Add(new Error()
                {
                    Code = "ResponseContent",
                    Target = Target,
                    Message = responseContent
                });

                throw new StatusCodeException(error, (int)HttpStatusCode.InternalServerError, src);
            }
        }

    }
}
