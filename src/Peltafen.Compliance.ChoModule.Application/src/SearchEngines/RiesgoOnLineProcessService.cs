/*
 * Looks people up by name and by tax identifier through RiesgoOnLineClient and merges the hits
 * into one list. A fresh client is created for each call and this service's timing events are
 * attached to it. Up to two searches then run one after the other, each limited to the first page
 * of results.
 */
using Abp.Localization;
using Castle.Core.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.SettingsModels;

namespace Peltafen.Compliance.ChoModule.SearchEngines
{
    internal sealed class RiesgoOnLineProcessService
    {
        public event StopwatchEventHandler PreparationDuration;
        public event StopwatchEventHandler GatewayDuration;
        public event StopwatchEventHandler ProcessDuration;

        private readonly ILogger _logger;
        private readonly ILocalizationManager _localizationManager;
        private readonly ExternalServiceEndpoint _settings;

        public RiesgoOnLineProcessService(ILogger logger, ILocalizationManager localizationManager, ExternalServiceEndpoint settings)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _localizationManager = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        private string L(string n) => _localizationManager.GetString("Cho", n);

        /// <summary>
        /// At least one of the two terms must be non-blank. A blank term is skipped rather than
        /// searched.
        /// </summary>
        public async Task<List<ROLPersona>> GetPeopleListAsync(string nombre, string cuit)
        {
            if (string.IsNullOrWhiteSpace(nombre) && string.IsNullOrWhiteSpace(cuit))
            {
                throw new ArgumentException(L("Cho.ROLPSVC.GetPeopleList.EmptySearchTerms"));
            }

            var service = new RiesgoOnLineClient(_logger, _localizationManager, _settings);
            // Attaches whatever handlers this service's events hold at this moment. Handlers added
            // later do not reach this client, and a null event adds nothing.
            service.PreparationDuration += PreparationDuration;
            service.GatewayDuration += GatewayDuration;
            service.ProcessDuration += ProcessDuration;

            // The 50 is only the initial capacity, and the list grows if the searches return more.
            var result = new List<ROLPersona>(50);

            try
            {
                ROLPersonasResponse response;

                // Name results come first, then identifier results. A person matched by both
                // searches appears twice, since duplicates are not removed.
                if (!string.IsNullOrWhiteSpace(nombre))
                {
                    response = await service.GetPeopleListAsync(nombre);
                    if (response.Resultado?.Length > 0)
                    {
                        result.AddRange(response.Resultado);
                    }
                }

                if (!string.IsNullOrWhiteSpace(cuit))
                {
                    // A StatusCodeException from either search propagates, and any hits already
                    // collected are discarded.
                    response = await service.GetPeopleListAsync(cuit);
                    if (response?.Resultado?.Length > 0)
                    {
                        result.AddRange(response.Resultado);
                    }
                }

                return result;
            }
            finally
            {
                // Runs whether or not a search failed.
                service.PreparationDuration -= PreparationDuration;
                service.GatewayDuration -= GatewayDuration;
                service.ProcessDuration += ProcessDuration;
            }
        }

    }
}
