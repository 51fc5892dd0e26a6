/*
 * Asks the Ecuador pack gateway about one identification and returns the raw answer body. Both
 * public searches go through GetAsync, which checks the identification and the base address, then
 * builds a GET request with a User-Agent and an optional x-api-key header. Once the call reaches
 * the gateway, it raises PreparationDuration, GatewayDuration and ProcessDuration once each, in
 * that order. Any status other than 200 is thrown as a StatusCodeException carrying the reason
 * phrase and the body.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Abp.Localization;
using Castle.Core.Logging;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.LdiModule.SearchEngines.Packs.Ecuador;
using Peltafen.Compliance.SettingsModels;

namespace Peltafen.Compliance.LdiModule.SearchEngines.Packs
{
    /// <summary>
    /// Client of the Ecuador pack gateway: criminal records ("antecedentes") and court cases
    /// ("procesos_judiciales") of one identification, under the gateway's base address, with its
    /// API key in the x-api-key header. A non-200 answer leaves as a StatusCodeException.
    /// </summary>
    internal sealed class EcuadorSearchService
    {
        private const string UserAgentHeader = "User-Agent";

        private readonly ILogger _logger;
        private readonly ILocalizationManager _localizationManager;
        private readonly ExternalServiceEndpoint _settings;
        private readonly string _userAgent;

        public event StopwatchEventHandler PreparationDuration;
        public event StopwatchEventHandler GatewayDuration;
        public event StopwatchEventHandler ProcessDuration;

        public EcuadorSearchService(ILogger logger, ILocalizationManager localizationManager, ExternalServiceEndpoint settings)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _localizationManager = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // Identifies the client as the class name, a slash and its assembly version.
            _userAgent = GetType().Name + "/" + GetType().Assembly.GetName().Version;
        }

        private string L(string name) => _localizationManager.GetString("Ldi", name);

        public async Task<EcuadorAntecedentesPenalesPackSearchResult> SearchAntecedentesPenalesAsync(EcuadorAntecedentesPenalesPackSearchTerms terms)
        {
            // Null terms give a null identification, which GetAsync rejects with an
            // ArgumentException. A returned result always has Success true, since every failure
            // throws.
            var (success, message) = await GetAsync("antecedentes", terms?.Identificacion, nameof(SearchAntecedentesPenalesAsync));
            return new EcuadorAntecedentesPenalesPackSearchResult { Success = success, Message = message };
        }

        public async Task<EcuadorProcesosJudicialesPackSearchResult> SearchProcesosJudicialesAsync(EcuadorProcesosJudicialesPackSearchTerms terms)
        {
            var (success, message) = await GetAsync("procesos_judiciales", terms?.Identificacion, nameof(SearchProcesosJudicialesAsync));
            return new EcuadorProcesosJudicialesPackSearchResult { Success = success, Message = message };
        }

        /// <summary>
        /// Asks the gateway's <paramref name="path"/> about one identification; the answer's body
        /// is handed back as the result's message.
        /// </summary>
        private async Task<(bool, string)> GetAsync(string path, string identificacion, string method)
        {
            // Used both as the Target and as the source of every StatusCodeException thrown below.
            var src = GetType().FullName + "." + method;

            // Checked before the settings, so a blank identification is reported even when the
            // gateway is not configured.
            if (string.IsNullOrWhiteSpace(identificacion))
            {
                throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + ": identificacion");
            }

            if (!_settings.BaseUri.IsPresent())
            {
                // A missing base address is reported as 503 before any request is sent or any
                // duration event is raised.
                throw new StatusCodeException(
                    new Error { Code = "ServiceUnavailable", Target = src, Message = L("Ldi.MissingPackSearchSettings") },
                    (int)HttpStatusCode.ServiceUnavailable, src);
            }

            var stw = Stopwatch.StartNew();
            // Trailing slashes of the base are dropped, and the trimmed identification is escaped.
            // A base ending in a slash, the path antecedentes and the identification " 0912 345 "
            // give base/antecedentes?identificacion=0912%20345.
            var uri = _settings.BaseUri.Trim().TrimEnd('/') + "/" + path + "?identificacion=" + Uri.EscapeDataString(identificacion.Trim());
            // The logged address leaves out the query, so the identification is not written to the
            // log.
            _logger.Info("ServiceRequest -> " + _settings.BaseUri.Trim().TrimEnd('/') + "/" + path);

            var request = new HttpRequestMessage(HttpMethod.Get, new Uri(uri));
            request.Headers.Add(UserAgentHeader, _userAgent);
            if (_settings.ApiKey.IsPresent())
            {
                request.Headers.Add("x-api-key", _settings.ApiKey);
            }
            stw.Stop();
            PreparationDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

            stw.Restart();
            // By default SendAsync buffers the whole body before it completes. The gateway time
            // therefore includes the download, and the process time mostly covers turning the
            // buffered body into a string.
            using (var client = new HttpClient())
            using (var response = await client.SendAsync(request))
            {
                stw.Stop();
                GatewayDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                stw.Restart();
                // The body is read before the status check so that an error answer can carry it in
                // its details.
                var content = await response.Content.ReadAsStringAsync();
                stw.Stop();
                ProcessDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new StatusCodeException(
                        new Error
                        {
                            Code = "UnsuccessfullSearchEngineResponse",
                            Target = src,
                            Message = response.ReasonPhrase,
                            Details = new ErrorCollection { new Error { Code = "ResponseContent", Target = src, Message = content } }
                        },
                        (int)response.StatusCode, src);
                }

                return (true, content);
            }
        }
    }
}
