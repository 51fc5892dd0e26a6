/*
 * Fetches GAFI data from one configured HTTP endpoint and deserializes it as a JSON array of
 * PackEcuadorGAFIDto. The constructor requires a logger, a localization manager and endpoint
 * settings, and builds a user agent from the type name and assembly version. GetGafiInfoAsync
 * turns every failure into a StatusCodeException holding a nested Error. The cases are 503 when
 * unconfigured, the upstream status for a non-OK reply, 502 for unparseable JSON and 500 for
 * anything else. Whatever response body was read goes into the error details.
 */
using Peltafen.Compliance.Errors;
using Abp.Authorization;
using Abp.Localization;
using Castle.Core.Logging;
using Microsoft.AspNetCore.Http;
using Peltafen.Compliance.SettingsModels;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

using Newtonsoft.Json;

namespace Peltafen.Compliance.LdiModule.SearchEngines
{
    internal class GafiSearchService
    {
        private const string Target = nameof(GafiSearchService);
        private const string UserAgentHeader = "User-Agent";

        private readonly ILogger _logger;
        private readonly ILocalizationManager _localizationManager;
        private readonly ExternalServiceEndpoint _settings;
        /// <summary>
        /// Formed as the type name, a slash and the assembly version; it is sent with every
        /// request.
        /// </summary>
        private readonly string _userAgent;

        public GafiSearchService(ILogger logger, ILocalizationManager localizationManager,
            ExternalServiceEndpoint settings)
        {
            // Each dependency is required; a null argument fails at construction rather than at
            // the first request.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _localizationManager = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));

            _userAgent = GetType().Name + "/" + GetType().Assembly.GetName().Version;
        }

        /// <summary>
        /// Looks up text in the "Ldi" localization source.
        /// </summary>
        private string L(string name) => _localizationManager.GetString("Ldi", name);
        /// <summary>
        /// The service counts as enabled only when BaseUri passes StringExtensions.IsPresent.
        /// </summary>
        private bool IsEnabled() => StringExtensions.IsPresent(_settings.BaseUri);

        public async Task<Search.PackEcuadorGAFIDto[]> GetGafiInfoAsync()
        {
            var src = GetType().FullName + "." + nameof(GetGafiInfoAsync);
            
            // The check runs before any request is built, so an unconfigured endpoint yields 503
            // without network traffic.
            if (!IsEnabled()) 
            {
                throw new StatusCodeException(
                        new Error {
                            Code = "ServiceUnavailable", Target = $"{nameof(GafiSearchService)}.GetGafiInfo", 
                            Message = L("GafiSearchServices.NotConfigured")
                        },
                        StatusCodes.Status503ServiceUnavailable, src
                    ); 
            }

            // It is declared outside the try so the catch blocks can attach the body. It stays
            // null when the failure happens before the body is read.
            string responseContent = null;

            try 
            {
                // Leading and trailing spaces and slashes are trimmed, so a trailing '/' in the
                // setting is dropped. The result is used as the full request address.
                var url = _settings.BaseUri.Trim(' ', '/');

                _logger.Info("ServiceRequest -> "+url);

                // A value that is not an absolute URI makes the Uri constructor throw, which the
                // general catch reports as 500.
                var request = new HttpRequestMessage(HttpMethod.Get, new Uri(url));
                request.Headers.Add(UserAgentHeader, _userAgent);

                using (var client = new HttpClient())
                using (var response = await client.SendAsync(request)) 
                {
                    // Only 200 counts as success; a 201 or 204, for example, is reported as a
                    // failure with its own status code passed through.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        var error = new Error 
                        {
                            Code = "UnsuccessfullResponse",
                            Target = $"{nameof(GafiSearchService)}.GetGafiInfo",
                            Message = L("Service.UnsuccessfullResponse"),
                            Details = new ErrorCollection 
                            {
                                new Error 
                                { 
                                    Code = "ReasonPhrase", 
                                    Target = $"{nameof(GafiSearchService)}.GetGafiInfo",
                                    Message = response.ReasonPhrase
                                }, 
                                new Error 
                                { 
                                    Code = "ResponseContent", 
                                    Target = $"{nameof(GafiSearchService)}.GetGafiInfo",
                                    Message = responseContent = await response.Content.ReadAsStringAsync() 
                                }
                            }
                        };

                        // The exception is raised inside the try, but the first catch rethrows it
                        // unchanged, so it is not rewrapped as 500.
                        throw new StatusCodeException(error, (int)response.StatusCode, src);
                    }

                    responseContent = await response.Content.ReadAsStringAsync();
                    
                    // The body must be a JSON array; an object or malformed text raises
                    // JsonException, which is reported as 502.
                    return JsonConvert.DeserializeObject<Search.PackEcuadorGAFIDto[]>(responseContent);
                }
            }
            catch (StatusCodeException)
            {
                // This catch must stay ahead of the general one so errors already shaped keep
                // their status code.
                throw;
            }
            catch (JsonException exception)
            {
                // 502 marks a reply that arrived but could not be parsed. The parser message and
                // the raw body go into the details.
                throw new StatusCodeException(
                        new Error 
                        { 
                            Code = "InvalidSearchEngineResponse",
                            Target = $"{nameof(GafiSearchService)}.GetGafiInfo",
                            Message = L("Service.InvalidResponse"),
                            Details = new ErrorCollection 
                            {
                                new Error 
                                { 
                                    Code = nameof(JsonException), 
                                    Target = $"{nameof(GafiSearchService)}.GetGafiInfo",
                                    Message = exception.Message
                                }, 
                                new Error 
                                { 
                                    Code = "ResponseContent", 
                                    Target = $"{nameof(GafiSearchService)}.GetGafiInfo",
                                    Message = responseContent
                                }
                            }
                        }, 
                        StatusCodes.Status502BadGateway, 
                        src
                    );
            }
            catch (Exception exception)
            {
                // Network failures and anything else unexpected end here. The detail code is the
                // exception's full type name, for example System.Net.Http.HttpRequestException.
                throw new StatusCodeException(
                        new Error
                        { 
                            Code = "InternalServerError", 
                            Target = $"{nameof(GafiSearchService)}.GetGafiInfo",
                            Message = L("Service.InternalServerError"),
                            Details = new ErrorCollection 
                            {
                                new Error 
                                { 
                                    Code = exception.GetType().FullName, 
                                    Target = $"{nameof(GafiSearchService)}.GetGafiInfo",
                                    Message = exception.Message
                                }, 
                                new Error 
                                { 
                                    Code = "ResponseContent", 
                                    Target = $"{nameof(GafiSearchService)}.GetGafiInfo",
                                    Message = responseContent
                                }
                            }
                        }, 
                        StatusCodes.Status500InternalServerError, 
                        src
                    );
            }
        }
    }
}
